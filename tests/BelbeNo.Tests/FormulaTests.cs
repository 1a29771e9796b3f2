using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace BelbeNo.Tests
{
    public class FormulaTests
    {
        // DataPoint links as #id.linkType:timeShift@linkPart, raw values as value:timeShift@linkPart, the others as ValueType@linkPart;
        // a minus in front of a link that is not a raw value when its RawValue is negative
        private static string Describe(SytezoDataPoint dataPoint)
        {
            return string.Join(" ", dataPoint.Links.Select(l => (l.ValueType != ValueType.RawValue && l.RawValue < 0 ? "-" : "") +
                (l.ValueType == ValueType.DataPoint ? "#" + l.SubDataPointId + "." + l.LinkType + ":" + l.TimeShift + "@" + l.LinkPart
                : l.ValueType == ValueType.RawValue ? l.RawValue.ToString(CultureInfo.InvariantCulture) + ":" + l.TimeShift + "@" + l.LinkPart
                : l.ValueType + "@" + l.LinkPart)));
        }

        [Theory]
        [InlineData("#1+#2*3", "#1.60:0@0 #2.60:0@0 3:0@2")] // operators, raw number
        [InlineData("#5.max:-3600-2.5/#6.percentile95", "#5.2:-3600@0 2.5:0@1 #6.23:0@3")] // aggregation, time shift
        [InlineData("#1*-4^2%3", "#1.60:0@0 -4:0@2 2:0@5 3:0@4")] // negative number
        [InlineData("#1*-#2/-(#3)", "#1.60:0@0 -#2.60:0@2 -Group@3 #3.60:0@0 GroupEnd@0")] // negative data point and group
        [InlineData("(#1+#2)/2", "Group@0 #1.60:0@0 #2.60:0@0 GroupEnd@0 2:0@3")]
        [InlineData("SQRT(#1)-LOG10(#2)", "Group@0 Group@10 #1.60:0@0 GroupEnd@0 GroupEnd@0 Group@1 Group@18 #2.60:0@0 GroupEnd@0 GroupEnd@0")]
        [InlineData("ABS #1", "#1.60:0@21")] // a function without parentheses
        [InlineData("ASIN(#1)+ATAN(#2)", "Group@0 Group@12 #1.60:0@0 GroupEnd@0 GroupEnd@0 Group@0 Group@13 #2.60:0@0 GroupEnd@0 GroupEnd@0")] // names that hold another name
        [InlineData("#1 >= 10 ? 1 : 0", "#1.60:0@0 Comparison@27 10:0@0 ComparisonResult@0 1:0@0 ComparisonElse@0 0:0@0")]
        [InlineData("!#3==\"text\"", "Required@0 #3.60:0@0 Comparison@24")]
        [InlineData("!#3==\"12:00\"", "Required@0 #3.60:0@0 Comparison@24")] // a colon inside a text is no time shift
        [InlineData("[900]#1", "900:0@250 #1.60:0@0")]
        [InlineData("[#7]#1", "#7.0:0@250 #1.60:0@0")]
        public void CreateWithFormulaGivesTheLinksOfTheFormula(string formula, string links)
        {
            var dataPoint = SytezoDataPoint.CreateWithFormula(formula);

            Assert.Equal(links, Describe(dataPoint));
            Assert.Equal(OperationType.Math, dataPoint.AggregationOperationType);
            Assert.Equal(dataPoint.GetBytes(), SytezoDataPoint.FromBytes(dataPoint.GetBytes()).GetBytes());
        }

        [Fact]
        public void ApplyFormulaForAPeriodKeepsTheOldFormulaAroundIt()
        {
            DateTime from = StandIn.T0, till = StandIn.T0.AddYears(1);
            var dataPoint = SytezoDataPoint.CreateWithFormula("#1").ApplyFormula("#2", from, till);

            Assert.Equal("#1.60:0@0 #1.60:0@0 #2.60:0@0", Describe(dataPoint));
            Assert.Equal(new[] { till, DateTime.MinValue, from }, dataPoint.Links.Select(a => a.From));
            Assert.Equal(new[] { DateTime.MaxValue, from, till }, dataPoint.Links.Select(a => a.Till));
            var back = SytezoDataPoint.FromBytes(dataPoint.GetBytes());
            Assert.Equal(dataPoint.Links.Select(a => a.From), back.Links.Select(a => a.From));
            Assert.Equal(dataPoint.Links.Select(a => a.Till), back.Links.Select(a => a.Till));
        }
    }
}
