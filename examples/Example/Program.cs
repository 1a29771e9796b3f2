// Example: writes a few values to a data point, then reads them back averaged per hour.
using System;
using BelbeNo;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The key argument is required; a missing one exits with code 2 before any connection
            // is opened.
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example <key> [host] [port]");
                return 2;
            }
            string host = args.Length > 1 ? args[1] : "localhost";
            // int.Parse throws if the port argument is not a number; the default is 1244.
            int port = args.Length > 2 ? int.Parse(args[2]) : 1244;
            const string tag = "example-temperature";
            DateTime now = DateTime.UtcNow;
            // Truncates the current UTC time to the whole hour, then steps back three hours: at
            // 14:37 the start is 11:00.
            DateTime start = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).AddHours(-3);

            using (var sytezo = new Sytezo(args[0], host, port))
            {
                sytezo.CreateOrSelectExisting(null, tag);
                // Twelve values 15 minutes apart span exactly three hours, 11:00 to 13:45, rising
                // from 20.0 to 25.5.
                for (int i = 0; i < 12; i++)
                {
                    sytezo.AddValue(start.AddMinutes(15 * i), 20 + i * 0.5, tag);
                }
                sytezo.CommitValues(InsertMethod.DeleteValuesOnExactMoments);

                // The first hour's four values, 20 to 21.5, average 20.75.
                var hourly = sytezo.Select(tag).RetrieveValues(start, start.AddHours(3), IntervalType.Hour, AggregationType.Avg);
                // Results are grouped by data point, and each holds its moment and value pairs.
                foreach (var dataPoint in hourly)
                {
                    foreach (var value in dataPoint.Value)
                    {
                        Console.WriteLine("data point " + dataPoint.Key + ", " + value.Moment.ToString("yyyy-MM-dd HH:mm") + " UTC: " + value.Value);
                    }
                }
            }
            return 0;
        }
    }
}
