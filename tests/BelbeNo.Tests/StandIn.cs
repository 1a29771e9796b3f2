using System;
using BelbeNo.Stubs;

// The tests share one stand-in server and the client's static connection pool: run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BelbeNo.Tests
{
    internal static class StandIn
    {
        public const string Key = "01000000000102030405060708090a0b0c0d0e0f";
        public static readonly DateTime T0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static readonly SytezoServer Server = Start();

        private static SytezoServer Start()
        {
            var server = new SytezoServer(Key);
            server.Start(0);
            return server;
        }

        public static Sytezo Connect(string key = Key)
        {
            return new Sytezo(key, "localhost", Server.Port);
        }

        /// <summary>A tag no other test uses</summary>
        public static string Unique(string name)
        {
            return name + Guid.NewGuid().ToString("N");
        }

        public static uint NewPoint(Sytezo sytezo, params string[] tags)
        {
            var dataPoint = new SytezoDataPoint { ValuesPeriod = 3600, DataType = DataType.Point };
            dataPoint.Tags.AddRange(tags);
            sytezo.CreateOrUpdate(dataPoint, retrieveIdField: true);
            return dataPoint.Id;
        }
    }
}
