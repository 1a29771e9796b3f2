/*
 * Holds a user's id, key and rights, decoded from a fixed binary layout.
 */
using System;

namespace BelbeNo
{
    public class SytezoUser
    {
        public UInt32 Id { get; set; }
        public string Key { get; set; }
        public UInt32 Rights { get; set; }

        public byte[] GetBytes()
        {
            return new byte[0];
        }

        /// <summary>
        /// Key is the 20 bytes at offset as 40 uppercase hex digits with the dashes removed; Rights
        /// is the 4 bytes after them.
        /// </summary>
        public static SytezoUser FromBytes(byte[] bytes, int offset = 0)
        {
            return new SytezoUser()
            {
                Id = BitConverter.ToUInt32(bytes, offset),
                Key = BitConverter.ToString(bytes, offset, 20).Replace("-", ""),
                Rights = BitConverter.ToUInt32(bytes, offset + 20)
            };
        }
    }
}
