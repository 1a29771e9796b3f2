/*
 * Lists two summary link types: source datapoint 0 and aggregation type 1.
 */
namespace BelbeNo
{
    public enum LinkTypeSummary : int
    {
        SourceDataPoint = 0,
        AggregationType = 1,
    }
}
