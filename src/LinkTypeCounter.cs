/*
 * Lists counter link types, numbered 0 through 5 without gaps.
 */
namespace BelbeNo
{
    public enum LinkTypeCounter : int
    {
        SourceDataPoint = 0,
        Max = 1,
        MaxReversable = 2,
        Min = 3,
        MaxConsumption = 4,
        IgnoreSameValue = 5,
    }
}
