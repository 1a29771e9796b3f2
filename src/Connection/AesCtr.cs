/*
 * Implements AES in counter mode: each counter block is ECB-encrypted into a keystream that is
 * XORed into the data in place, so one call both encrypts and decrypts. Unused keystream bytes
 * wait in a queue between calls, so both ends must process the same buffers in the same order. The
 * verification helpers add and check a fixed six-byte ASCII marker under the keystream.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

namespace BelbeNo
{
    class AesCtr
    {
        private byte[] _iv { get; set; }
        private AesManaged _aesManaged { get; set; }
        private ICryptoTransform _counterEncryptor { get; set; }

        private Queue<byte> xorMask = new Queue<byte>();


        public AesCtr(byte[] key, byte[] iv)
        {
            _aesManaged = new AesManaged
            {
                Mode = CipherMode.ECB,
                Padding = PaddingMode.None
            };

            _iv = (byte[])iv.Clone();
            // ECB mode ignores the IV argument, so a zero block is enough here.
            _counterEncryptor = _aesManaged.CreateEncryptor(key, new byte[_aesManaged.BlockSize / 8]);
        }

        public void Xcrypt(byte[] data)
        {

            for (int i = 0; i < data.Length; i++)
            {
                byte xorByte;
                if (xorMask.Count == 0)
                {
                    byte[] tmpMask = new byte[_aesManaged.BlockSize / 8];
                    _counterEncryptor.TransformBlock(_iv, 0, _iv.Length, tmpMask, 0);

                    // Increments the counter as a big-endian number with carry, e.g. ...00 FF
                    // becomes ...01 00.
                    for (int p = _iv.Length - 1; p >= 0; p--)
                    {
                        if (++_iv[p] != 0)
                        {
                            break;
                        }
                    }

                    foreach (byte b in tmpMask) { xorMask.Enqueue(b); }
                }

                xorByte = xorMask.Dequeue();

                data[i] = (byte)(data[i] ^ xorByte);
            }
        }

        public byte[] XcryptAddVerification(byte[] data)
        {
            var addedata = new byte[data.Length + 6];
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("SYTEZO"), 0, addedata, 0, 6);
            Buffer.BlockCopy(data, 0, addedata, 6, data.Length);
            Xcrypt(addedata);
            return addedata;
        }

        public byte[] XcryptCheckVerification(byte[] data)
        {
            // Short input is rejected before any keystream is consumed.
            if (data.Length < 6)
            {
                throw new Exception("Verification missing");
            }
            // Decrypts in place, so the caller's array is changed.
            Xcrypt(data);
            if (Encoding.ASCII.GetString(data, 0, 6) != "SYTEZO")
            {
                throw new Exception("Verification failed");
            }
            var addedata = new byte[data.Length - 6];
            Buffer.BlockCopy(data, 6, addedata, 0, data.Length - 6);
            return addedata;
        }
    }
}
