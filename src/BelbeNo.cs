/*
 * Client side of a framed TCP protocol, with a pool of idle connections shared by all instances.
 * The constructor and SendCommandInternal call Connect, which takes a recently returned pooled
 * socket for the same key, server and port or opens a new one. Connect then logs in, through a
 * handshake with the AesCtr objects when encryption is on, and starts a background ping thread.
 * SendCommand writes frames made of a 4-byte length, a command byte and the payload, and holds
 * back a select command so it goes out in the same write as the next command. RetrieveNextCommand
 * reads and splits frames, hands answers to queued callbacks first and returns the first answer
 * that no callback claims, while Dispose tries to hand a live connection back to the static pool
 * on a background thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BelbeNo
{
    /// <summary>
    /// Thrown by RetrieveNextCommand when the server answers with the Unauthorized event; it
    /// carries no message.
    /// </summary>
    public class UnauthorizedException : Exception
    {

        public UnauthorizedException()
            : base()
        {
        }
    }

    /// <summary>
    /// Plain value type with four settable properties and no logic of its own.
    /// </summary>
    public struct SytezoCaching
    {
        public uint DataPointId
        {
            get;
            set;
        }
        public AggregationType Aggregation
        {
            get;
            set;
        }
        public ulong Interval
        {
            get;
            set;
        }
        public CacheLevel CacheLevel
        {
            get;
            set;
        }
    }

    /// <summary>
    /// One logical connection: the socket, buffer and cipher state of an instance are guarded by
    /// LockObject, while the static pool is guarded by lock (Clients).
    /// </summary>
    internal class SytezoCommunication : IDisposable
    {
        /// <summary>
        /// Idle connection pool: three dictionaries with the same keys "AuthKey Server:Port|n",
        /// where n is a random number so one server and key can hold several idle sockets. They are
        /// only changed together under lock (Clients).
        /// </summary>
        internal static Dictionary<string, TcpClient> Clients = new Dictionary<string, TcpClient>();
        internal static Dictionary<string, NetworkStream> Streams = new Dictionary<string, NetworkStream>();
        internal static Dictionary<string, DateTime> LastUsed = new Dictionary<string, DateTime>();

        /// <summary>
        /// Shared Random for the pool key suffix; it is only called inside lock (Clients), so two
        /// threads never call it at the same time.
        /// </summary>
        private static Random random = new Random();

        /// <summary>
        /// Upper bound of 536,870,912 bytes for growing the receive buffer to fit one frame; a
        /// larger frame makes RetrieveNextCommand close the connection and throw.
        /// </summary>
        public static long MaxBufferSize = 512 * 1024 * 1024;

        public static int ConnectionTimeoutInSeconds = 3;
        /// <summary>
        /// Default read timeout, copied into each instance when it is constructed; a later change
        /// reaches only new instances and connections that are successfully handed back to the
        /// pool.
        /// </summary>
        public static int ReadTimeoutInSeconds = 60;

        /// <summary>
        /// Applied to stream.ReadTimeout in milliseconds before each read; Dispose lowers it to 5
        /// while it waits for the pool reply.
        /// </summary>
        private int CurrentReadTimeoutInSeconds;

        private TcpClient client = null;
        private NetworkStream stream = null;

        /// <summary>
        /// Receive buffer of 3,145,728 bytes at first; bytes 0 to bufferLength hold unparsed frame
        /// data, and the array is replaced by a larger one for a frame that does not fit.
        /// </summary>
        private byte[] buffer = new byte[3 * 1024 * 1024];
        private int bufferLength = 0;
        /// <summary>
        /// Payload length of the frame being assembled, or -1 while its header has not been parsed.
        /// </summary>
        private int currentCommandLength = -1;
        private List<CommandData> CommandsInQueue = new List<CommandData>();

        /// <summary>
        /// FIFO of handlers, one for each expected answer that should not reach the caller of
        /// RetrieveNextCommand; each handler consumes the next non-ping answer, and its bool result
        /// is ignored.
        /// </summary>
        private List<Func<CommandData, bool>> callBackFunctions = new List<Func<CommandData, bool>>();

        private string AuthKey;
        private string Server;
        private int Port;

        private Thread PingThread;

        private object LockObject = new object();

        private bool UseEncryption;

        /// <summary>
        /// Cleared by Dispose: this stops the ping loop and makes SendCommand drop commands.
        /// </summary>
        private bool InUse = true;

        /// <summary>
        /// Null when encryption is off; payloads then go out and come in exactly as given.
        /// </summary>
        private AesCtr AesClientToServer;
        private AesCtr AesServerToClient;

        /// <summary>
        /// Held-back select payload, written in front of the next command in the same write and
        /// then cleared; a second select sent while one is held goes out at once, behind the held
        /// one.
        /// </summary>
        private byte[] SelectCommandData;
        public byte SelectCommand;

        internal class CommandData
        {
            public byte Command;
            public byte[] Data;
        }

        internal static class PacketIds
        {
            public const byte OperationSuccess = 1;
            public const byte DataPointInfo = 19;
            public const byte Retrieve = 26;
            public const byte RequestBufferSize = 28;
            public const byte OnlyFromMemory = 29;
            public const byte ValueList = 31;
            public const byte CustomMessageReceived = 51;
            public const byte RequestAffectedValues = 53;
            public const byte UserInfo = 61;
            public const byte RetrievedFile = 71;
            public const byte StoredFile = 73;
            public const byte ListCachingItem = 82;
        }

        /// <summary>
        /// Stores the settings and connects under the instance lock, so connection failures surface
        /// from the constructor. With encryption, AuthKey must be hex: its first 8 characters give
        /// a 4-byte id and the rest give the key bytes.
        /// </summary>
        public SytezoCommunication(string authKey = "", string server = "localhost", int port = 1244, bool useEncryption = true)
        {
            CurrentReadTimeoutInSeconds = ReadTimeoutInSeconds;
            lock (LockObject)
            {
                this.AuthKey = authKey;
                this.Server = server;
                this.Port = port;
                this.UseEncryption = useEncryption;
                Connect();
            }
        }

        private void Connect()
        {
            // The pool lookup only runs when this instance has no socket yet.
            if (client == null)
            {
                List<TcpClient> toClose = null;
                lock (Clients)
                {
                    // Prefix match; the trailing "|" keeps port 1244 from matching a key for port
                    // 12440.
                    string clientKey = AuthKey + " " + Server + ":" + Port.ToString() + "|";
                    var keys = LastUsed.Where(a => a.Key.StartsWith(clientKey));
                    // Each entry visited is removed from the pool. One used within the last minute
                    // becomes this instance's socket and ends the loop, while older ones are
                    // gathered to be closed.
                    while (keys.Count() > 0 && client == null)
                    {
                        string key = keys.First().Key;
                        DateTime value = keys.First().Value;
                        if (value.AddMinutes(1) > DateTime.UtcNow)
                        {
                            client = Clients[key];
                            stream = Streams[key];

                            
                        }
                        else 
                        {
                            if(toClose == null)
                            {
                                toClose = new List<TcpClient>();
                            }
                            toClose.Add(Clients[key]);
                        }
                        Clients.Remove(key);
                        Streams.Remove(key);
                        LastUsed.Remove(key);
                        keys = LastUsed.Where(a => a.Key.StartsWith(clientKey));
                    }
                }


                // Stale sockets are closed after leaving lock (Clients), so other threads are not
                // held up while they close; errors on close are ignored.
                if (toClose != null)
                {
                    foreach (var c in toClose)
                    {
                        try
                        {
                            c.Close();
                        }
                        catch
                        {
                            // Gobble
                        }
                    }
                }
            }

            // With no socket, or with a reused socket that has dropped, a new connection is
            // opened; a reused live socket skips this.
            if (client is null || !client.Connected)
            {
                client = new TcpClient();
                IAsyncResult result = client.BeginConnect(Server, Port, null, null);
                // Waits at most ConnectionTimeoutInSeconds, 3 s by default, and throws on a
                // timeout or a failed connect.
                var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(ConnectionTimeoutInSeconds));
                if (!success || !client.Connected)
                {
                    throw new Exception("Could not connect to the Sytezo server");
                }
                stream = client.GetStream();
            }


            // Login, without the held-back select command: it goes out after the login, as the next command
            byte[] selectCommandData = SelectCommandData;
            SelectCommandData = null;
            lock (callBackFunctions) { callBackFunctions.Clear(); } // answers of a previous connection never come
            if (UseEncryption)
            {
                // Send iv + verification
                RandomNumberGenerator rnd = RandomNumberGenerator.Create();
                // Seconds since Sytezo.epoch, written over the first 8 bytes of the outgoing IV in
                // BitConverter byte order; the other 8 bytes stay random.
                ulong timeSinceEpoch = Convert.ToUInt64((DateTime.UtcNow - Sytezo.epoch).TotalSeconds);
                byte[] ivToServer = new byte[16];
                rnd.GetBytes(ivToServer);
                Buffer.BlockCopy(BitConverter.GetBytes(timeSinceEpoch), 0, ivToServer, 0, 8);
                byte[] ivFromServer = new byte[16];
                rnd.GetBytes(ivFromServer);
                // Both directions use the same key, taken from the hex after the first 8
                // characters of AuthKey, but separate IVs. The server-to-client IV reaches the
                // server only as the payload of the verification block.
                AesClientToServer = new AesCtr(StringToByteArray(AuthKey.Substring(8)), ivToServer);
                AesServerToClient = new AesCtr(StringToByteArray(AuthKey.Substring(8)), ivFromServer);
                var verification = new byte[16];
                Buffer.BlockCopy(ivFromServer, 0, verification, 0, ivFromServer.Length);
                // SendCommandInternal skips its own AesClientToServer step for the login command,
                // so this block passes through the cipher only once.
                verification = AesClientToServer.XcryptAddVerification(verification);

                // Layout: the 4-byte id from AuthKey, the 16-byte outgoing IV, then the
                // verification block, whose length is whatever XcryptAddVerification returned.
                byte[] authenticationData = new byte[16 + 4 + verification.Length];
                Buffer.BlockCopy(StringToByteArray(AuthKey.Substring(0, 8)), 0, authenticationData, 0, 4);
                Buffer.BlockCopy(ivToServer, 0, authenticationData, 4, 16);
                Buffer.BlockCopy(verification, 0, authenticationData, 20, verification.Length);

                SendCommandInternal((byte)EventCommand.StartUserSpecificCommandSending, authenticationData);
            }
            else
            {
                // Send Authentication Data
                SendCommandInternal(0, StringToByteArray(AuthKey));
            }
            // Registers a handler that swallows the login answer, so the next RetrieveNextCommand
            // returns the answer to the caller's own command.
            CallbackForNextCommand(a => true);
            // The held-back select is restored only now, so it is attached to the next real
            // command and not to the login frame written above.
            SelectCommandData = selectCommandData;

            // At most one ping thread per instance; Ping sets the field back to null when its loop
            // ends.
            if (PingThread is null)
            {
                PingThread = new Thread(Ping);
                PingThread.IsBackground = true;
                PingThread.Start();
            }
        }

        /// <summary>
        /// Parses hex two characters per byte, so "0aff" gives {0x0A, 0xFF}; an odd-length string
        /// throws on the last Substring, and a non-hex pair throws in Convert.ToByte.
        /// </summary>
        private static byte[] StringToByteArray(string hex)
        {
            return
                Enumerable
                    .Range(0, hex.Length)
                    .Where(x => x % 2 == 0)
                    .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                    .ToArray();
        }

        /// <summary>
        /// Sends a ping about every 60 seconds (12 sleeps of 5 s) and checks InUse between sleeps,
        /// so Dispose ends the loop within about 5 s. Any exception, such as a failed send, ends
        /// the thread silently.
        /// </summary>
        private void Ping()
        {
            try
            {
                while (InUse)
                {
                    for (int i = 0; i < 12 && InUse; i++)
                    {
                        Thread.Sleep(5000);
                    }
                    // SendCommand takes LockObject, so a ping waits while another thread is inside
                    // RetrieveNextCommand or is sending.
                    SendCommand((byte)BaseCommand.Ping, new byte[0]);
                }
                PingThread = null;
            }
            catch
            {
                // Gobble
            }
        }


        public void CallbackForNextCommand(Func<CommandData, bool> callBackFunction)
        {
            lock (callBackFunctions)
            {
                this.callBackFunctions.Add(callBackFunction);
            }
        }

        public CommandData RetrieveNextCommand()
        {
            lock (LockObject)
            {
                try
                {
                    CommandData returnData = null;
                    stream.Flush();
                    // Loops until it finds an answer that no handler claims; pings are dropped,
                    // and an Unauthorized event throws.
                    do
                    {
                        if (CommandsInQueue.Count == 0)
                        {
                            // Reads only when no parsed frame is waiting and the buffer lacks a
                            // full header or the full current frame. With currentCommandLength at
                            // -1, the second test reduces to fewer than 4 bytes.
                            if (bufferLength < 5 || (bufferLength < currentCommandLength + 5))
                            {
                                stream.ReadTimeout = 1000 * CurrentReadTimeoutInSeconds;
                                int bytesRead;
                                try
                                {
                                    // Fills the free space after bufferLength. A timeout or a
                                    // zero-byte read closes the socket and rethrows, and the outer
                                    // catch then resets the pool.
                                    bytesRead = stream.Read(buffer, bufferLength, buffer.Length - bufferLength);
                                    if (bytesRead == 0)
                                    {
                                        throw new Exception("Stream returned 0 bytes. Connection is probably disconnected.");
                                    }
                                    bufferLength += bytesRead;
                                }
                                catch (Exception)
                                {
                                    stream.Close();
                                    client.Close();
                                    throw;
                                }

                                // A full buffer means the header is present. When the frame does
                                // not fit, the buffer is replaced by one of exactly length + 5
                                // bytes: a 5,000,000-byte payload gives a 5,000,005-byte buffer,
                                // and the next pass reads the rest.
                                if (bufferLength == buffer.Length)
                                {
                                    if(currentCommandLength == -1)
                                    {
                                        currentCommandLength = BitConverter.ToInt32(buffer, 0);
                                    }
                                    if (currentCommandLength + 5 > buffer.Length)
                                    {
                                        if (bufferLength < SytezoCommunication.MaxBufferSize && currentCommandLength < SytezoCommunication.MaxBufferSize)
                                        {
                                            byte[] newBuffer = new byte[currentCommandLength + 5];
                                            Buffer.BlockCopy(buffer, 0, newBuffer, 0, buffer.Length);
                                            buffer = newBuffer;
                                        }
                                        else
                                        {
                                            stream.Close();
                                            client.Close();
                                            throw new Exception("Buffer filled");
                                        }
                                    }
                                    else
                                    {
                                        // The whole frame fits, so the next pass skips reading and
                                        // goes straight to parsing.
                                        continue;
                                    }
                                }
                            }
                        }

                        int bufferUsed = 0;
                        // Splits off every complete frame in the buffer: a 4-byte payload length,
                        // a command byte, then the payload. With 13 buffered bytes and a first
                        // header giving length 3, one 8-byte frame is taken and 5 bytes remain for
                        // the next header.
                        while (bufferLength - bufferUsed >= 5)
                        {
                            currentCommandLength = BitConverter.ToInt32(buffer, bufferUsed);
                            // On an incomplete frame, currentCommandLength keeps that frame's
                            // length, so the read test above waits for the rest of it.
                            if (bufferLength - 5 - bufferUsed < currentCommandLength)
                            {
                                break; // We don't have the full command yet
                            }
                            byte command = buffer[bufferUsed + 4];
                            byte[] data = new byte[currentCommandLength];
                            Buffer.BlockCopy(buffer, 5 + bufferUsed, data, 0, currentCommandLength);
                            if (AesServerToClient != null)
                            {
                                // Each payload passes through AesServerToClient in the order its
                                // frame arrived.
                                data = AesServerToClient.XcryptCheckVerification(data);
                            }
                            CommandsInQueue.Add(new CommandData { Command = command, Data = data });
                            bufferUsed += 5 + currentCommandLength;
                            currentCommandLength = -1;
                        }
                        if (bufferUsed > 0)
                        {
                            // Moves the leftover bytes of an unfinished frame to the start, so the
                            // next read appends after them.
                            Buffer.BlockCopy(buffer, bufferUsed, buffer, 0, bufferLength - bufferUsed);
                            bufferLength -= bufferUsed;
                        }
                        if (CommandsInQueue.Count > 0)
                        {
                            returnData = CommandsInQueue[0];
                            CommandsInQueue.RemoveAt(0);
                            if (returnData.Command == (byte)EventCommand.Ping)
                            {
                                continue; // Ignore ping here, not waiting for result
                            }
                            if (returnData.Command == (byte)EventCommand.Unauthorized)
                            {
                                throw new UnauthorizedException();
                            }
                            lock (callBackFunctions)
                            {
                                if (callBackFunctions.Count > 0)
                                {
                                    // A waiting handler consumes this answer and the loop goes on
                                    // to the next one; when no handler waits, the answer is
                                    // returned.
                                    callBackFunctions[0](returnData);
                                    callBackFunctions.RemoveAt(0);
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    } while (true);

                    return returnData;
                }
                catch (Exception)
                {
                    // Any failure, Unauthorized included, drops this connection and empties the
                    // whole shared pool, so the next Connect opens a fresh socket and logs in
                    // again.
                    stream.Close();
                    client.Close();
                    client = null;
                    lock(Clients)
                    {
                        Clients.Clear();
                        Streams.Clear();
                        LastUsed.Clear();
                    }
                    throw;
                }

            }
        }

        /// <summary>
        /// Select commands are held back until the next command. Other commands are written at
        /// once, and dropped after Dispose has cleared InUse.
        /// </summary>
        public void SendCommand(byte command, byte[] data, bool retry = true)
        {
            lock (LockObject)
            {
                if(SelectCommandData == null && (command == (byte)BaseCommand.SelectDataPointIds || command == (byte)BaseCommand.SelectFilters))
                {
                    SelectCommandData = data;
                    SelectCommand = command;
                }
                else
                {
                    if (InUse)
                    {
                        SendCommandInternal(command, data, retry);
                    }
                }
            }
        }

        private void SendCommandInternal(byte command, byte[] data, bool retry = true)
        {
            // Keeps the plain payloads, so a retry passes them through the cipher again from the
            // start rather than resending bytes that were already processed.
            byte[] plainData = data, plainSelectCommandData = SelectCommandData;
            // Reconnects on demand; the login in Connect goes through this method recursively
            // before the caller's frame is built.
            if (client is null || !client.Connected)
            {
                Connect();
            }
            // Every payload except the login, including the held-back select, gets a verification
            // added by AesClientToServer before framing.
            if (command != (byte)EventCommand.StartUserSpecificCommandSending && AesClientToServer != null)
            {
                if(SelectCommandData != null)
                {
                    SelectCommandData = AesClientToServer.XcryptAddVerification(SelectCommandData);
                }
                data = AesClientToServer.XcryptAddVerification(data);
            }
            // One buffer holds both frames, so the select and the command leave in a single write.
            // Each frame adds 5 header bytes, so a 10-byte select and a 2-byte command give 22
            // bytes.
            byte[] dataToSend = new byte[data.Length + 5 + (SelectCommandData == null ? 0 : SelectCommandData.Length + 5)];
            int currentIndex = 0;
            if(SelectCommandData != null)
            {
                Buffer.BlockCopy(BitConverter.GetBytes((uint)SelectCommandData.Length), 0, dataToSend, currentIndex, 4);
                currentIndex += 4;
                dataToSend[currentIndex] = SelectCommand;
                currentIndex++;
                Buffer.BlockCopy(SelectCommandData, 0, dataToSend, currentIndex, SelectCommandData.Length);
                currentIndex += SelectCommandData.Length;
                SelectCommandData = null;
            }
            // The length is written as a 4-byte unsigned value in BitConverter byte order,
            // matching the BitConverter.ToInt32 read on the receiving side.
            Buffer.BlockCopy(BitConverter.GetBytes((uint)data.Length), 0, dataToSend, currentIndex, 4);
            currentIndex += 4;
            dataToSend[currentIndex] = command;
            currentIndex++;
            Buffer.BlockCopy(data, 0, dataToSend, currentIndex, data.Length);
            try
            {
                stream.Write(dataToSend, 0, dataToSend.Length);
                stream.Flush();
            }
            catch
            {
                // On a write failure the socket is dropped. When retry is set, the command is sent
                // once more with retry off, which makes Connect open a new connection and log in;
                // a second failure is rethrown.
                try
                {
                    stream.Close();
                    client.Close();
                }
                catch
                {
                    // Gobble
                }
                client = null;
                if (retry)
                {
                    SelectCommandData = plainSelectCommandData;
                    SendCommandInternal(command, plainData, false);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Clears InUse, then either closes the connection or tries to hand it back to the pool;
        /// the pooling branch leaves the socket open.
        /// </summary>
        public void Dispose()
        {
            lock (LockObject)
            {
                InUse = false;
                if (client != null && client.Connected)
                {
                    // Pool keys use " " and ":" as separators, so connections with such values are
                    // not pooled and are closed right away.
                    if (AuthKey.Contains(" ") || Server.Contains(":")) // Used weird AuthKey or server name. Do not cache this connection.
                    {
                        stream.Flush();
                        stream.Close();
                        client.Close();
                    }
                    else
                    {
                        // Runs on a low-priority background thread so Dispose returns at once;
                        // InUse is set again only so SendCommand does not drop the pool request.
                        new Thread(() => {
                            try
                            {
                                InUse = true;
                                CurrentReadTimeoutInSeconds = 5;
                                // Sent without retry, so a failed write is not followed by a
                                // reconnect.
                                SendCommand((byte)BaseCommand.NotUsedBackToPool, new byte[0], false);
                                CommandData returnData = RetrieveNextCommand();
                                // The connection is pooled only when the server confirms with
                                // PushedBackedToPool and a first data byte of 0; any other answer,
                                // or an exception, keeps it out of the pool.
                                if (returnData.Command == (byte)BaseCommand.PushedBackedToPool && returnData.Data.Length > 0 && returnData.Data[0] == 0x00)
                                {
                                    CurrentReadTimeoutInSeconds = ReadTimeoutInSeconds;
                                    InUse = false;
                                    lock(Clients)
                                    {
                                        // The random suffix lets several idle connections share
                                        // the same AuthKey, server and port; if the suffix
                                        // collides with an existing key, the connection is not
                                        // added.
                                        string clientKey = AuthKey + " " + Server + ":" + Port.ToString() + "|" + random.Next().ToString();
                                        if (!Clients.ContainsKey(clientKey))
                                        {
                                            Clients.Add(clientKey, client);
                                            Streams.Add(clientKey, stream);
                                            LastUsed.Add(clientKey, DateTime.UtcNow);
                                        }
                                    }
                                    return;
                                }
                            }
                            catch
                            {
                                // Gobble
                            }
                            // Reached after a refusal or an error; from then on, SendCommand drops
                            // every command for this instance.
                            InUse = false;
                        })
                            { IsBackground = true, Priority = ThreadPriority.Lowest }.Start();
                    }
                }
            }
        }
    }
}
