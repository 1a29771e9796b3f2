namespace BelbeNo
{
    /// <summary>
    /// Defines additional operations on datapoints, for example when simple formula's are needed to combine moments before aggregating it
    /// </summary>
    public enum OperationType
    {
        None = 0,
        Math = 1,
        CounterToConsumption = 2,
        Gaps = 3,
        Summary = 4,
        Validation = 5,
    }
}
