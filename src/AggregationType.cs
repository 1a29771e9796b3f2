namespace BelbeNo
{
    /// <summary>
    /// Defines how data points will be aggregated, for example when more than 1 value is available on moment x
    /// </summary>
    public enum AggregationType : int
    {
        /// <summary>
        /// All available values will be added
        /// </summary>
        Sum = 0,
        /// <summary>
        /// The smallest value will be used
        /// </summary>
        Min = 1,
        /// <summary>
        /// The largest value will be used
        /// </summary>
        Max = 2,
        /// <summary>
        /// All values will be added and divided by the number of values
        /// </summary>
        Avg = 3,
        /// <summary>
        /// The amount of values will be stored in the output datapoint
        /// </summary>
        Count = 4,
        /// <summary>
        /// All status changes will be placed on the expected period, so a status value will be valid if it's duration is 50% on the moment
        /// </summary>
        Status = 5,
        StatusLength = 6,
        Next = 7,
        Last = 9,
        StatusAvg = 10,
        Flags = 11,//is or bitwise
        FlagsValidation = 12,//is or bitwise, preset 1 op moment X
        Median = 20,
        Percentile50 = 21,
        Percentile75 = 22,
        Percentile95 = 23,
        Percentile99 = 24,
        Percentile99_9 = 25,
        /// <summary>
        /// Only to be used to aggregate output of a counter, the wattage will be given per second            
        /// </summary>
        ConsumptionMinPerSecond = 41,
        /// <summary>
        /// Only to be used to aggregate output of a counter, the wattage will be given per second            
        /// </summary>
        ConsumptionMaxPerSecond = 42,
        /// <summary>
        /// Only to be used to aggregate output of a counter, the wattage will be given per second and averaged when needed            
        /// </summary>
        ConsumptionAvgPerSecond = 43,
        /// <summary>
        /// Only to be used to aggregate output of a counter, the wattage will be given, and added when needed                 
        /// </summary>
        ConsumptionSum = 50,
        /// <summary>
        /// Only to be used for basic ApplyFormula calculations
        /// </summary>
        Automatic = 60,
        /// <summary>
        /// Only to be used for ApplyGaps with datapointid input
        /// </summary>
        Gaps = 100,
    }
}
