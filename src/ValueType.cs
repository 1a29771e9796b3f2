/*
 * Tags link items: datapoints, raw values, group bounds, requirements and comparison parts.
 */
namespace BelbeNo
{
    public enum ValueType : int
    {
        DataPoint = 0,
        RawValue = 1,
        Group = 2,
        GroupEnd = 3,
        Ignore = 4,
        Required = 5,
        Comparison = 6,
        ComparisonResult = 7,
        ComparisonElse = 8,
    }
}
