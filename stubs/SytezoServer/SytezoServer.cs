// Stand-in for the Sytezo server: no real server can be had here, so this one speaks the client's
// protocol (shared/PROTOCOL.md) on loopback and does the work in memory: data points, values, users,
// caching items, files and the change journal. It computes no calculated data points.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BelbeNo.Stubs
{
    public class SytezoServer : IDisposable
    {
        private class User
        {
            public uint Id;
            public byte[] Secret;
            public uint Rights;
            public string Filter = "";
        }

        private class Point
        {
            public SytezoDataPoint Config;
            public SortedDictionary<ulong, double> Values = new SortedDictionary<ulong, double>();
            public List<byte[]> Caching = new List<byte[]>();
        }

        private readonly object store = new object();
        private readonly Dictionary<uint, User> users = new Dictionary<uint, User>();
        private readonly SortedDictionary<uint, Point> points = new SortedDictionary<uint, Point>();
        private readonly Dictionary<uint, List<SytezoDataValue>> bulk = new Dictionary<uint, List<SytezoDataValue>>();
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        private readonly List<ulong[]> journal = new List<ulong[]>();
        private TcpListener listener;

        /// <summary>The number of connections accepted so far.</summary>
        public int Connections { get; private set; }
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <param name="key">40 hex characters: the user's id (4 bytes, little-endian), then its AES secret. That user has all rights.</param>
        public SytezoServer(string key)
        {
            if (key.Length != 40)
            {
                throw new ArgumentException("The key must be 40 hex characters");
            }
            byte[] bytes = Convert.FromHexString(key);
            uint id = BitConverter.ToUInt32(bytes, 0);
            users[id] = new User { Id = id, Secret = bytes.Skip(4).ToArray(), Rights = (uint)UserRight.All };
        }

        /// <summary>Listens on loopback; port 0 takes a free one (see <see cref="Port"/>).</summary>
        public void Start(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        Connections++;
                        new Thread(() => new Session(this, client).Run()) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // Listener stopped
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener?.Stop();
        }

        private static bool Matches(SytezoDataPoint dataPoint, string filter)
        {
            return filter.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(a => dataPoint.Tags.Contains(a));
        }

        private static SytezoDataValue ToValue(KeyValuePair<ulong, double> stored)
        {
            return new SytezoDataValue { MomentRaw = stored.Key, Value = stored.Value };
        }

        private static byte[] Bytes(IEnumerable<SytezoDataValue> values)
        {
            return values.SelectMany(a => a.GetBytes()).ToArray();
        }

        private static ulong Now => (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private void Journal(uint id, ulong from, ulong till)
        {
            journal.Add(new ulong[] { id, from, till, Now });
        }

        // Writes the values by the insert method; gives the number written.
        private int Write(Point point, int method, IEnumerable<SytezoDataValue> values)
        {
            var stored = point.Values;
            ulong last = stored.Count > 0 ? stored.Keys.Last() : 0;
            ulong period = (ulong)Math.Max(point.Config.ValuesPeriod, 0);
            if (method == (int)InsertMethod.DeleteAllValues)
            {
                stored.Clear();
            }
            int written = 0;
            ulong from = ulong.MaxValue, till = 0;
            foreach (var value in values)
            {
                ulong moment = value.MomentRaw;
                bool onlyFree = method == (int)InsertMethod.DontDeleteExistingValues || method == (int)InsertMethod.BulkInsert || method == (int)InsertMethod.BulkInsertDirect;
                if ((onlyFree && stored.ContainsKey(moment)) || (method == (int)InsertMethod.InsertOnlyNewerValues && moment <= last))
                {
                    continue;
                }
                if (method == (int)InsertMethod.DeleteValuesInCompletePeriod && period > 0)
                {
                    ulong start = moment - moment % period;
                    foreach (var key in stored.Keys.Where(a => a >= start && a < start + period).ToList())
                    {
                        stored.Remove(key);
                    }
                }
                stored[moment] = value.Value;
                written++;
                from = Math.Min(from, moment);
                till = Math.Max(till, moment);
            }
            if (written > 0)
            {
                Journal(point.Config.Id, from, till);
            }
            return written;
        }

        private static readonly Dictionary<AggregationType, double> Percentiles = new Dictionary<AggregationType, double> {
            { AggregationType.Median, 50 }, { AggregationType.Percentile50, 50 }, { AggregationType.Percentile75, 75 },
            { AggregationType.Percentile95, 95 }, { AggregationType.Percentile99, 99 }, { AggregationType.Percentile99_9, 99.9 } };

        private static double Aggregate(int aggregation, List<double> values)
        {
            switch ((AggregationType)aggregation)
            {
                case AggregationType.Sum:
                case AggregationType.ConsumptionSum:
                    return values.Sum();
                case AggregationType.Min:
                    return values.Min();
                case AggregationType.Max:
                    return values.Max();
                case AggregationType.Avg:
                    return values.Average();
                case AggregationType.Count:
                    return values.Count;
                case AggregationType.Next:
                    return values[0];
                case AggregationType.Last:
                    return values[values.Count - 1];
                case AggregationType.Flags:
                    return values.Aggregate(0L, (a, b) => a | (long)b);
            }
            if (Percentiles.TryGetValue((AggregationType)aggregation, out double percentile))
            {
                var sorted = values.OrderBy(a => a).ToList();
                int rank = (int)Math.Ceiling(percentile / 100 * sorted.Count);
                return sorted[Math.Max(rank, 1) - 1];
            }
            return SytezoDataValue.MISSING_VALUE;
        }

        // Command 26 / 29: the values of one data point, per period
        private List<SytezoDataValue> Retrieve(Point point, int aggregation, byte flags, ulong[] moments, ulong interval)
        {
            var result = new List<SytezoDataValue>();
            var stored = point.Values;
            ulong first = moments[0], last = moments[moments.Length - 1];
            bool statusLength = aggregation == (int)AggregationType.StatusLength;
            if (interval == 0 && moments.Length == 2 && !statusLength && (flags & 32) == 0)
            {
                return stored.Where(a => a.Key >= first && a.Key <= last).Select(ToValue).ToList();
            }
            var periods = new List<ulong[]>();
            if ((flags & 32) != 0)
            {
                periods.Add(new[] { first, last });
            }
            else if (interval > 0)
            {
                for (ulong start = first; start < last; start += interval)
                {
                    periods.Add(new[] { start, Math.Min(start + interval, last) });
                }
            }
            else
            {
                for (int i = 0; i + 1 < moments.Length; i++)
                {
                    periods.Add(new[] { moments[i], moments[i + 1] });
                }
            }
            foreach (var period in periods)
            {
                var inPeriod = stored.Where(a => a.Key >= period[0] && a.Key < period[1]).ToList();
                if (statusLength)
                {
                    var lengths = new Dictionary<double, ulong>();
                    var before = stored.Where(a => a.Key < period[0]).ToList();
                    double? status = before.Count > 0 ? before[before.Count - 1].Value : (double?)null;
                    ulong since = period[0];
                    foreach (var value in inPeriod.Append(new KeyValuePair<ulong, double>(period[1], 0)))
                    {
                        if (status != null)
                        {
                            lengths[status.Value] = lengths.GetValueOrDefault(status.Value) + value.Key - since;
                        }
                        status = value.Value;
                        since = value.Key;
                    }
                    result.AddRange(lengths.Where(a => a.Value > 0).Select(a => new SytezoDataValue { MomentRaw = a.Value, Value = a.Key }));
                    result.Add(new SytezoDataValue { MomentRaw = period[0], Value = SytezoDataValue.END_OF_PERIOD_VALUE });
                    continue;
                }
                double aggregated;
                if (inPeriod.Count == 0)
                {
                    if ((flags & (128 | 16)) != 0)
                    {
                        continue;
                    }
                    aggregated = (flags & 64) != 0 ? SytezoDataValue.MISSING_VALUE : 0;
                }
                else
                {
                    aggregated = Aggregate(aggregation, inPeriod.Select(a => a.Value).ToList());
                    if ((flags & 16) != 0 && aggregated == 0)
                    {
                        continue;
                    }
                }
                result.Add(new SytezoDataValue { MomentRaw = period[0], Value = aggregated });
            }
            return result;
        }

        private class Session
        {
            private readonly SytezoServer server;
            private readonly TcpClient client;
            private readonly NetworkStream stream;
            private AesCtr reader;
            private AesCtr writer;
            private User user;
            private List<uint> selection = new List<uint>();
            private bool affectedCounts;

            public Session(SytezoServer server, TcpClient client)
            {
                this.server = server;
                this.client = client;
                stream = client.GetStream();
            }

            public void Run()
            {
                try
                {
                    var header = new byte[5];
                    while (true)
                    {
                        stream.ReadExactly(header);
                        var payload = new byte[BitConverter.ToUInt32(header, 0)];
                        stream.ReadExactly(payload);
                        byte command = header[4];
                        if (user == null)
                        {
                            if (!Login(command, payload))
                            {
                                break;
                            }
                            continue;
                        }
                        if (reader != null)
                        {
                            payload = reader.XcryptCheckVerification(payload);
                        }
                        lock (server.store)
                        {
                            uint needed = Needed(command, payload);
                            uint rights = server.users.TryGetValue(user.Id, out User current) ? current.Rights : 0;
                            if ((rights & needed) != needed)
                            {
                                Send(9);
                            }
                            else
                            {
                                Handle(command, payload);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Connection lost, or a packet that fails its verification
                }
                client.Close();
            }

            // Before a login only the logins are taken
            private bool Login(byte command, byte[] payload)
            {
                lock (server.store)
                {
                    if ((command != 0 && command != 8) || payload.Length < 20 || !server.users.TryGetValue(BitConverter.ToUInt32(payload, 0), out User found))
                    {
                        return false;
                    }
                    if (command == 8)
                    {
                        reader = new AesCtr(found.Secret, payload.Skip(4).Take(16).ToArray());
                        writer = new AesCtr(found.Secret, reader.XcryptCheckVerification(payload.Skip(20).ToArray()));
                    }
                    else if (!payload.Skip(4).SequenceEqual(found.Secret))
                    {
                        return false;
                    }
                    user = found;
                }
                Send(1);
                return true;
            }

            private static uint Needed(byte command, byte[] payload)
            {
                switch (command)
                {
                    case 18: case 26: case 29: case 30: case 34: case 48: case 81:
                        return (uint)UserRight.ReadValues;
                    case 21: case 22: case 27:
                        return (uint)UserRight.WriteValues;
                    case 10: case 17: case 25: case 35: case 80: case 83:
                        return (uint)UserRight.ManageConfiguration;
                    case 60: case 62: case 63:
                        return (uint)UserRight.ManageUsers;
                    case 70:
                        return (uint)(payload[0] == 0 ? UserRight.RetrieveUserFiles : UserRight.RetrieveGlobalFiles);
                    case 72:
                        return (uint)(payload[0] == 0 ? UserRight.ModifyUserFiles : UserRight.ModifyGlobalFiles);
                }
                return 0;
            }

            private void Send(byte command, params byte[][] parts)
            {
                byte[] payload = parts.SelectMany(a => a).ToArray();
                if (writer != null)
                {
                    payload = writer.XcryptAddVerification(payload);
                }
                stream.Write(BitConverter.GetBytes((uint)payload.Length).Append(command).Concat(payload).ToArray());
            }

            private IEnumerable<Point> Selected => selection.Where(server.points.ContainsKey).Select(a => server.points[a]).ToList();

            private void Select(IEnumerable<uint> ids)
            {
                selection = ids.Distinct().Where(a => server.points.TryGetValue(a, out Point point) && Matches(point.Config, user.Filter)).OrderBy(a => a).ToList();
            }

            private static string Text(byte[] payload, int offset)
            {
                int end = Array.IndexOf(payload, (byte)0, offset);
                return Encoding.ASCII.GetString(payload, offset, (end < 0 ? payload.Length : end) - offset);
            }

            private void Handle(byte command, byte[] payload)
            {
                var points = server.points;
                switch (command)
                {
                    case 10: // create or update a data point, or with a tag: select it or create it
                        {
                            var dataPoint = SytezoDataPoint.FromBytes(payload);
                            int linksAt = 19 + (int)BitConverter.ToUInt32(payload, 11);
                            int end = linksAt + (int)BitConverter.ToUInt32(payload, linksAt - 4);
                            if (end < payload.Length)
                            {
                                string tag = Text(payload, end);
                                var existing = points.Values.FirstOrDefault(a => a.Config.Tags.Contains(tag));
                                if (existing != null)
                                {
                                    Select(new[] { existing.Config.Id });
                                    return;
                                }
                                dataPoint.Tags.Add(tag);
                            }
                            if (dataPoint.Id == 0)
                            {
                                dataPoint.Id = points.Count == 0 ? 1 : points.Keys.Max() + 1;
                            }
                            if (!points.ContainsKey(dataPoint.Id))
                            {
                                points[dataPoint.Id] = new Point();
                            }
                            points[dataPoint.Id].Config = dataPoint;
                            Select(new[] { dataPoint.Id });
                            return;
                        }
                    case 17: // delete the selected data points
                        foreach (var point in Selected.Where(a => payload[0] == 1 || a.Values.Count == 0))
                        {
                            points.Remove(point.Config.Id);
                        }
                        return;
                    case 18: // the selected data points, or with one byte the related ones
                        {
                            IEnumerable<Point> found;
                            if (payload.Length == 1)
                            {
                                var selected = Selected;
                                found = points.Values.Where(a => (a.Config.Links.Any(l => selection.Contains(l.SubDataPointId))
                                    || selected.Any(s => s.Config.Links.Any(l => l.SubDataPointId == a.Config.Id)))
                                    && Matches(a.Config, user.Filter)).ToList();
                            }
                            else
                            {
                                uint limit = BitConverter.ToUInt32(payload, 0);
                                found = Selected.Skip((int)BitConverter.ToUInt32(payload, 4)).Take(limit == 0 ? int.MaxValue : (int)limit);
                            }
                            foreach (var point in found)
                            {
                                Send(19, point.Config.GetBytes());
                            }
                            Send(1);
                            return;
                        }
                    case 20: // select by ids
                        Select(Enumerable.Range(0, payload.Length / 4).Select(a => BitConverter.ToUInt32(payload, a * 4)));
                        return;
                    case 24: // select by filters
                        {
                            var filters = Encoding.ASCII.GetString(payload).Split('\0', StringSplitOptions.RemoveEmptyEntries);
                            Select(points.Values.Where(a => filters.Any(f => Matches(a.Config, f))).Select(a => a.Config.Id));
                            return;
                        }
                    case 21: // write values
                        {
                            byte method = payload[0];
                            var values = Enumerable.Range(0, (payload.Length - 1) / 16).Select(a => SytezoDataValue.FromBytes(payload, 1 + a * 16)).ToList();
                            int written = 0, writtenPoints = 0;
                            var bulkMethod = method == (byte)InsertMethod.BulkInsert || method == (byte)InsertMethod.BulkInsertDirect;
                            if (bulkMethod && values.Count > 0) // held back until the finishing commit
                            {
                                foreach (var point in Selected)
                                {
                                    if (!server.bulk.ContainsKey(point.Config.Id))
                                    {
                                        server.bulk[point.Config.Id] = new List<SytezoDataValue>();
                                    }
                                    server.bulk[point.Config.Id].AddRange(values);
                                }
                                SendAffected(0, 0);
                                return;
                            }
                            var targets = bulkMethod
                                ? server.bulk.Where(a => points.ContainsKey(a.Key)).Select(a => Tuple.Create(points[a.Key], a.Value)).ToList()
                                : Selected.Select(a => Tuple.Create(a, values)).ToList();
                            if (bulkMethod)
                            {
                                server.bulk.Clear();
                            }
                            foreach (var target in targets)
                            {
                                int count = server.Write(target.Item1, method, target.Item2);
                                written += count;
                                writtenPoints += count > 0 ? 1 : 0;
                            }
                            SendAffected(written, writtenPoints);
                            return;
                        }
                    case 22: // a streaming value at the current second
                        {
                            ulong now = Now;
                            foreach (var point in Selected)
                            {
                                point.Values[now] = BitConverter.ToDouble(payload, 0);
                                server.Journal(point.Config.Id, now, now);
                            }
                            return;
                        }
                    case 25:
                    case 201:
                        Send(1);
                        return;
                    case 27: // delete values from..till
                        {
                            ulong from = BitConverter.ToUInt64(payload, 0), till = BitConverter.ToUInt64(payload, 8);
                            int deleted = 0, deletedPoints = 0;
                            foreach (var point in Selected)
                            {
                                var keys = point.Values.Keys.Where(a => a >= from && a <= till).ToList();
                                keys.ForEach(a => point.Values.Remove(a));
                                if (keys.Count > 0)
                                {
                                    deleted += keys.Count;
                                    deletedPoints++;
                                    server.Journal(point.Config.Id, from, till);
                                }
                            }
                            SendAffected(deleted, deletedPoints);
                            return;
                        }
                    case 28:
                        Send(28, BitConverter.GetBytes(1048576u));
                        return;
                    case 29: // aggregated, from the caching items
                    case 26: // aggregated
                        {
                            bool hasInterval = (payload[1] & 1) != 0;
                            var moments = Enumerable.Range(0, (payload.Length - 2 - (hasInterval ? 8 : 0)) / 8).Select(a => BitConverter.ToUInt64(payload, 2 + a * 8)).ToArray();
                            ulong interval = hasInterval ? BitConverter.ToUInt64(payload, 2 + moments.Length * 8) : 0;
                            foreach (var point in Selected.Where(a => command == 26 || a.Caching.Any(c => c[0] == payload[0] && BitConverter.ToUInt32(c, 1) * 60UL == interval)))
                            {
                                Send(31, BitConverter.GetBytes(point.Config.Id), Bytes(server.Retrieve(point, payload[0], payload[1], moments, interval)));
                            }
                            Send(1);
                            return;
                        }
                    case 30: // raw values from..till
                        {
                            ulong from = BitConverter.ToUInt64(payload, 0), till = BitConverter.ToUInt64(payload, 8);
                            foreach (var point in Selected)
                            {
                                var values = point.Values.Where(a => a.Key >= from && a.Key <= till).ToList();
                                var before = point.Values.Where(a => a.Key < from).ToList();
                                if (payload[16] == 1 && before.Count > 0)
                                {
                                    values.Insert(0, before[before.Count - 1]);
                                }
                                Send(31, BitConverter.GetBytes(point.Config.Id), Bytes(values.Select(ToValue)));
                            }
                            Send(1);
                            return;
                        }
                    case 34: // the value before or from a moment, or the first and the last
                        {
                            ulong moment = BitConverter.ToUInt64(payload, 0);
                            foreach (var point in Selected)
                            {
                                var values = point.Values.Select(ToValue).ToList();
                                var found = payload[8] == 3 ? new[] { values.FirstOrDefault(), values.LastOrDefault() }
                                    : new[] { payload[8] == 0 ? values.LastOrDefault(a => a.MomentRaw < moment) : values.FirstOrDefault(a => a.MomentRaw >= moment) };
                                Send(31, BitConverter.GetBytes(point.Config.Id), Bytes(found));
                            }
                            Send(1);
                            return;
                        }
                    case 35: // pause calculations: the stand-in computes none
                        return;
                    case 48: // change journal
                        {
                            int position = (int)BitConverter.ToUInt64(payload, 0);
                            string filter = payload.Length > 9 ? Text(payload, 9) : null;
                            var lines = server.journal.Skip(position).Where(a => filter == null
                                || points.TryGetValue((uint)a[0], out Point point) && Matches(point.Config, filter)).ToList();
                            if (payload[8] == 1)
                            {
                                lines = lines.GroupBy(a => a[0]).Select(g => new[] { g.Key, g.Min(a => a[1]), g.Max(a => a[2]), g.Max(a => a[3]) }).ToList();
                            }
                            Send(1, BitConverter.GetBytes((ulong)server.journal.Count),
                                lines.SelectMany(a => BitConverter.GetBytes(a[0]).Concat(BitConverter.GetBytes(a[1])).Concat(BitConverter.GetBytes(a[2])).Concat(BitConverter.GetBytes(a[3]))).ToArray());
                            return;
                        }
                    case 50: // nothing running
                        Send(51, new byte[] { 0 });
                        return;
                    case 52:
                        affectedCounts = true;
                        return;
                    case 60: // create or update a user
                        {
                            uint id = BitConverter.ToUInt32(payload, 0);
                            if (id == 0)
                            {
                                id = server.users.Keys.Max() + 1;
                            }
                            if (!server.users.ContainsKey(id))
                            {
                                server.users[id] = new User { Id = id, Secret = RandomNumberGenerator.GetBytes(16) };
                            }
                            var changed = server.users[id];
                            changed.Rights = BitConverter.ToUInt32(payload, 4);
                            changed.Filter = Text(payload, 8);
                            SendUser(changed);
                            return;
                        }
                    case 62:
                        foreach (var found in server.users.Values.OrderBy(a => a.Id))
                        {
                            SendUser(found);
                        }
                        Send(1);
                        return;
                    case 63:
                        Send((byte)(server.users.Remove(BitConverter.ToUInt32(payload, 0)) ? 1 : 2));
                        return;
                    case 70: // read a file
                        {
                            byte[] contents;
                            Send((byte)(server.files.TryGetValue(FileKey(payload), out contents) ? 71 : 2), contents ?? new byte[0]);
                            return;
                        }
                    case 72: // store a file
                        server.files[FileKey(payload)] = payload.Skip(Array.IndexOf(payload, (byte)0, 1) + 1).ToArray();
                        Send(73);
                        return;
                    case 80: // add a caching item
                        foreach (var point in Selected.Where(a => !a.Caching.Any(c => c.SequenceEqual(payload))))
                        {
                            point.Caching.Add(payload);
                        }
                        Send((byte)(Selected.Any() ? 1 : 2));
                        return;
                    case 81:
                        foreach (var point in Selected)
                        {
                            point.Caching.ForEach(c => Send(82, BitConverter.GetBytes(point.Config.Id), c));
                        }
                        Send(1);
                        return;
                    case 83: // remove a caching item
                        Send((byte)(Selected.Sum(a => a.Caching.RemoveAll(c => c.SequenceEqual(payload))) > 0 ? 1 : 2));
                        return;
                    case 200:
                        Send(200);
                        return;
                    case 202: // the client pools the connection: the next login on it starts anew
                        Send(203, new byte[] { 0 });
                        user = null;
                        reader = writer = null;
                        selection = new List<uint>();
                        affectedCounts = false;
                        return;
                }
                Send(2);
            }

            private string FileKey(byte[] payload)
            {
                return (payload[0] == 0 ? user.Id.ToString() : "global") + "/" + Text(payload, 1);
            }

            private void SendUser(User found)
            {
                Send(61, BitConverter.GetBytes(found.Id), found.Secret, BitConverter.GetBytes(found.Rights));
            }

            private void SendAffected(int values, int dataPoints)
            {
                if (affectedCounts)
                {
                    Send(53, BitConverter.GetBytes(values), BitConverter.GetBytes(0), BitConverter.GetBytes(dataPoints));
                }
            }
        }
    }
}
