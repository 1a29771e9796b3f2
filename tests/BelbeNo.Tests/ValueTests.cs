using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static BelbeNo.Tests.StandIn;

namespace BelbeNo.Tests
{
    public class ValueTests
    {
        private static SytezoDataValue Value(int seconds, double value)
        {
            return new SytezoDataValue { Moment = T0.AddSeconds(seconds), Value = value };
        }

        // "seconds after T0=value", in moment order
        private static string Show(IEnumerable<SytezoDataValue> values)
        {
            return string.Join(" ", values.Select(a => (a.Moment - T0).TotalSeconds + "=" + a.Value));
        }

        private static string Raw(Sytezo sytezo, uint id)
        {
            return Show(sytezo.Select(id).RetrieveRawValues(T0, T0.AddYears(3))[id]);
        }

        [Fact]
        public void AddValueByTagIdAndSelectionIsCommittedWithItsCounts()
        {
            using var sytezo = Connect();
            string tag = Unique("meter");
            uint first = NewPoint(sytezo, tag), second = NewPoint(sytezo, tag), third = NewPoint(sytezo, Unique("meter"));

            sytezo.AddValue(T0, 1, tag).AddValue(Value(60, 2), tag).AddValue(new List<SytezoDataValue> { Value(120, 3) }, tag);
            sytezo.AddValue(T0.AddSeconds(180), 4, third).AddValue(Value(240, 5), third).AddValue(new List<SytezoDataValue> { Value(300, 6) }, third);
            sytezo.Select(second).AddValue(Value(360, 7));
            sytezo.CommitValues();

            Assert.Equal(10, sytezo.LastAffectedValuesCount);
            Assert.Equal(4, sytezo.LastAffectedDataPointCount);
            Assert.Equal("0=1 60=2 120=3", Raw(sytezo, first));
            Assert.Equal("0=1 60=2 120=3 360=7", Raw(sytezo, second));
            Assert.Equal("180=4 240=5 300=6", Raw(sytezo, third));
        }

        [Fact]
        public void WithoutAffectedCountsTheCommitEndsWithAPing()
        {
            using var sytezo = Connect();
            sytezo.EnableLastAffectedValuesCount = false;
            uint id = NewPoint(sytezo, Unique("quiet"));
            sytezo.AddValue(T0, 1, id).CommitValues();

            Assert.Equal(0, sytezo.LastAffectedValuesCount);
            Assert.Equal("0=1", Raw(sytezo, id));
        }

        [Theory]
        [InlineData(InsertMethod.DontDeleteExistingValues, 2, "0=1 600=10 1800=2 7200=3 10800=30")]
        [InlineData(InsertMethod.DeleteValuesInCompletePeriod, 3, "600=10 7200=20 10800=30")]
        [InlineData(InsertMethod.DeleteValuesOnExactMoments, 3, "0=1 600=10 1800=2 7200=20 10800=30")]
        [InlineData(InsertMethod.DeleteAllValues, 3, "600=10 7200=20 10800=30")]
        [InlineData(InsertMethod.InsertOnlyNewerValues, 1, "0=1 1800=2 7200=3 10800=30")]
        public void EachInsertMethodTreatsTheStoredValuesByItsRule(InsertMethod method, int written, string stored)
        {
            using var sytezo = Connect();
            uint id = NewPoint(sytezo, Unique("insert"));
            sytezo.AddValue(new List<SytezoDataValue> { Value(0, 1), Value(1800, 2), Value(7200, 3) }, id).CommitValues();

            sytezo.AddValue(new List<SytezoDataValue> { Value(600, 10), Value(7200, 20), Value(10800, 30) }, id).CommitValues(method);

            Assert.Equal(written, sytezo.LastAffectedValuesCount);
            Assert.Equal(stored, Raw(sytezo, id));
        }

        [Fact]
        public void ALargeCommitIsSentInPartsOfTheServersBufferSize()
        {
            using var sytezo = Connect();
            uint id = NewPoint(sytezo, Unique("large"));
            sytezo.AddValue(T0.AddDays(2), -1, id).CommitValues();
            sytezo.AddValue(Enumerable.Range(0, 70000).Select(a => Value(a, a)).ToList(), id).CommitValues(InsertMethod.DeleteAllValues);

            Assert.Equal(70000, sytezo.LastAffectedValuesCount);
            Assert.Equal(2, sytezo.LastAffectedDataPointCount);
            var stored = sytezo.Select(id).RetrieveRawValues(T0, T0.AddDays(3))[id];
            Assert.Equal(Enumerable.Range(0, 70000).Select(a => (double)a), stored.Select(a => a.Value));
        }

        [Fact]
        public void ABulkInsertIsWrittenWhenItIsFinished()
        {
            using var sytezo = Connect();
            uint id = NewPoint(sytezo, Unique("bulk"));
            sytezo.AddValue(T0, 1, id).CommitValues();
            sytezo.AddValue(new List<SytezoDataValue> { Value(0, 5), Value(60, 6) }, id).CommitValues(InsertMethod.BulkInsert, bulkFinished: false);
            Assert.Equal("0=1", Raw(sytezo, id));

            sytezo.CommitValues(InsertMethod.BulkInsert);
            Assert.Equal("0=1 60=6", Raw(sytezo, id));
        }

        [Fact]
        public void AStreamingValueIsStoredAtTheCurrentSecond()
        {
            using var sytezo = Connect();
            uint id = NewPoint(sytezo, Unique("stream"));
            DateTime before = DateTime.UtcNow.AddSeconds(-1);
            sytezo.Select(id).AddStreamingValue(5.5);

            var stored = sytezo.Select(id).RetrieveRawValues(before, DateTime.UtcNow.AddSeconds(2))[id].Single();
            Assert.Equal(5.5, stored.Value);
        }

        [Theory]
        [InlineData(IntervalType.None, 86400, 3, "0=1 30=2 1200=4")]
        [InlineData(IntervalType.Seconds, 60, 60, "0=1 30=2")]
        [InlineData(IntervalType.Minutes, 3600, 60, "0=3 1200=4")]
        [InlineData(IntervalType.FifteenMinutes, 3600, 4, "0=3 900=4")]
        [InlineData(IntervalType.Hour, 86400, 24, "0=7")]
        [InlineData(IntervalType.Day, 7 * 86400, 7, "0=7 172800=8")]
        [InlineData(IntervalType.Month, 730 * 86400, 24, "0=15 7776000=16 34214400=32")]
        [InlineData(IntervalType.Quarter, 730 * 86400, 8, "0=15 7776000=16 31536000=32")]
        [InlineData(IntervalType.Year, 730 * 86400, 2, "0=31 31536000=32")]
        public void RetrieveValuesSumsPerInterval(IntervalType interval, int seconds, int count, string nonZero)
        {
            using var sytezo = Connect();
            uint id = NewPoint(sytezo, Unique("interval"));
            sytezo.AddValue(new List<SytezoDataValue> { Value(0, 1), Value(30, 2), Value(1200, 4), Value(2 * 86400, 8), Value(100 * 86400, 16), Value(400 * 86400, 32) }, id).CommitValues();

            var values = sytezo.Select(id).RetrieveValues(T0, T0.AddSeconds(seconds), interval, AggregationType.Sum)[id];
            Assert.Equal(count, values.Count);
            Assert.Equal(nonZero, Show(values.Where(a => a.Value != 0)));
        }

        [Theory]
        [InlineData(AggregationType.Sum, 10)]
        [InlineData(AggregationType.Min, 0)]
        [InlineData(AggregationType.Max, 4)]
        [InlineData(AggregationType.Avg, 2)]
        [InlineData(AggregationType.Count, 5)]
        [InlineData(AggregationType.Next, 1)]
        [InlineData(AggregationType.Last, 0)]
        [InlineData(AggregationType.Flags, 7)]
        [InlineData(AggregationType.Median, 2)]
        [InlineData(AggregationType.StatusAvg, SytezoDataValue.MISSING_VALUE)]
        public void EachAggregationGivesItsValue(AggregationType aggregation, double expected)
        {
            using var sytezo = Connect();
            uint id = NewPoint(sytezo, Unique("aggregation"));
            sytezo.AddValue(new List<SytezoDataValue> { Value(0, 1), Value(10, 2), Value(20, 3), Value(30, 4), Value(40, 0) }, id).CommitValues();

            var values = sytezo.Select(id).RetrieveValues(new[] { T0, T0.AddHours(1) }, aggregation, 3600)[id];
            Assert.Equal("0=" + expected, Show(values));
        }

        [Theory]
        [InlineData(MissingValueHandling.TurnIntoZeroes, "0=6 3600=4 7200=0 10800=0")]
        [InlineData(MissingValueHandling.Include, "0=6 3600=4 7200=-9999999.1337003 10800=0")]
        [InlineData(MissingValueHandling.Remove, "0=6 3600=4 10800=0")]
        [InlineData(MissingValueHandling.RemoveMissingAndZeroes, "0=6 3600=4")]
        public void MissingValuesAreHandledAsSet(MissingValueHandling handling, string expected)
        {
            using var sytezo = Connect();
            uint id = NewPoint(sytezo, Unique("missing"));
            sytezo.AddValue(new List<SytezoDataValue> { Value(0, 1), Value(600, 2), Value(1200, 3), Value(4200, 4), Value(11000, 0) }, id).CommitValues();

            sytezo.MissingValueHandling = handling;
            Assert.Equal(expected, Show(sytezo.Select(id).RetrieveValues(T0, T0.AddHours(4), IntervalType.Hour, AggregationType.Sum)[id]));
        }

        [Fact]
        public void CombineAndRetrievalOnlyFromCache()
        {
            using var sytezo = Connect();
            uint cached = NewPoint(sytezo, Unique("cached")), plain = NewPoint(sytezo, Unique("plain"));
            var values = new List<SytezoDataValue> { Value(0, 1), Value(3600, 2), Value(40 * 86400, 4) };
            sytezo.AddValue(values, cached).AddValue(values, plain).CommitValues();
            sytezo.Select(cached).AddCaching(AggregationType.Max, 60, CacheLevel.Memory);

            Assert.Equal("0=7", Show(sytezo.Select(plain).RetrieveValues(T0, T0.AddDays(90), IntervalType.Month, AggregationType.Sum, combine: true)[plain]));
            var fromCache = sytezo.Select(new[] { cached, plain }).RetrieveValues(new[] { T0, T0.AddHours(2) }, AggregationType.Max, 3600, retrieveOnlyFromCache: true);
            Assert.Equal(new[] { cached }, fromCache.Keys);
            Assert.Equal("0=1 3600=2", Show(fromCache[cached]));
        }

        [Fact]
        public void RetrieveStatusLengthGivesHowLongEachStatusHeldPerPeriod()
        {
            using var sytezo = Connect();
            uint id = NewPoint(sytezo, Unique("status"));
            sytezo.AddValue(new List<SytezoDataValue> { Value(-3600, 1), Value(600, 2), Value(2400, 1), Value(3000, 3) }, id).CommitValues();

            var periods = sytezo.Select(id).RetrieveStatusLength(new[] { T0, T0.AddHours(1), T0.AddHours(2) })[id];
            Assert.Equal(new[] { "1=1200 2=1800 3=600", "3=3600" }, periods.Select(p => string.Join(" ", p.Select(a => a.Key + "=" + a.Value.TotalSeconds))));
        }

        [Fact]
        public void RawValuesTheNextRawValueAndTheValuePeriod()
        {
            using var sytezo = Connect();
            uint id = NewPoint(sytezo, Unique("raw"));
            sytezo.AddValue(new List<SytezoDataValue> { Value(0, 1), Value(3600, 2), Value(7200, 3) }, id).CommitValues();
            sytezo.Select(id);

            Assert.Equal("3600=2 7200=3", Show(sytezo.RetrieveRawValues(T0.AddMinutes(30), T0.AddHours(2))[id]));
            Assert.Equal("0=1 3600=2 7200=3", Show(sytezo.RetrieveRawValues(T0.AddMinutes(30), T0.AddHours(2), expand: true)[id]));
            Assert.Equal(1, sytezo.RetrieveNextRawValue(T0.AddMinutes(30), before: true)[id].Value.Value);
            Assert.Equal(2, sytezo.RetrieveNextRawValue(T0.AddMinutes(30))[id].Value.Value);
            Assert.Null(sytezo.RetrieveNextRawValue(T0, before: true)[id]);
            Assert.Equal("0=1 7200=3", Show(sytezo.RetrieveValuePeriod()[id]));
        }

        [Fact]
        public void DeleteValuesCountsAndDeleteKeepsADataPointWithValuesUnlessForced()
        {
            using var sytezo = Connect();
            string tag = Unique("delete");
            uint first = NewPoint(sytezo, tag), second = NewPoint(sytezo, tag), empty = NewPoint(sytezo, Unique("empty"));
            sytezo.AddValue(new List<SytezoDataValue> { Value(0, 1), Value(60, 2), Value(120, 3) }, tag).CommitValues();

            sytezo.Select(tag).DeleteValues(T0.AddSeconds(60), T0.AddSeconds(120));
            Assert.Equal((4, 2), (sytezo.LastAffectedValuesCount, sytezo.LastAffectedDataPointCount));
            Assert.Equal("0=1", Raw(sytezo, first));

            sytezo.Select(new[] { first, empty }).Delete();
            Assert.Equal(new[] { first, second }, sytezo.Select(new[] { first, second, empty }).Retrieve().Select(a => a.Id));
            sytezo.Select(first).Delete(force: true);
            Assert.Equal(new[] { second }, sytezo.Select(new[] { first, second }).Retrieve().Select(a => a.Id));
        }

        [Fact]
        public void RetrieveChangesGivesTheLinesAfterThePositionFilteredAndCombined()
        {
            using var sytezo = Connect();
            string tag = Unique("journal");
            uint watched = NewPoint(sytezo, tag), other = NewPoint(sytezo, Unique("journal"));
            ulong start = 0;
            sytezo.RetrieveChanges(ref start);

            sytezo.AddValue(Value(60, 1), watched).CommitValues();
            sytezo.AddValue(Value(600, 2), watched).AddValue(Value(0, 3), other).CommitValues();
            sytezo.Select(watched).DeleteValues(T0.AddSeconds(30), T0.AddSeconds(60));

            ulong position = start;
            var combined = sytezo.RetrieveChanges(ref position, tag).Single();
            Assert.Equal(start + 4, position);
            Assert.Equal((watched, T0.AddSeconds(30), T0.AddSeconds(600)), (combined.DataPointId, combined.From, combined.Till));
            position = start;
            Assert.Equal(new[] { 60.0, 600, 30 }, sytezo.RetrieveChanges(ref position, tag, false).Select(a => (a.From - T0).TotalSeconds));
            position = start;
            Assert.Equal(new[] { watched, other }, sytezo.RetrieveChanges(ref position).Select(a => a.DataPointId));
            Assert.Empty(sytezo.RetrieveChanges(ref position, false));
        }
    }
}
