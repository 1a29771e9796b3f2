using System;

namespace BelbeNo
{
    [Flags]
    public enum ValidationStatus
    {
        None = 0,
        /// <summary>
        /// Any gaps in data have been found
        /// </summary>
        Gaps = 1,
        /// <summary>
        /// Value was below threshold
        /// </summary>
        MinValue = 2,
        /// <summary>
        /// Value was above threshold
        /// </summary>
        MaxValue = 4,
        /// <summary>
        /// Consumption value was below threshold
        /// </summary>
        MinConsumption = 8,
        /// <summary>
        /// Consumption value was above threshold
        /// </summary>
        MaxConsumption = 16,
        /// <summary>
        /// Number of values was below threshold
        /// </summary>
        MinNumberOfValues = 32,
        /// <summary>
        /// Number of values was above threshold
        /// </summary>
        MaxNumberOfValues = 64,
        /// <summary>
        /// Difference with other datapoint was above threshold
        /// </summary>
        MinComparisonDifference = 128,
        /// <summary>
        /// Difference with other datapoint was below threshold
        /// </summary>
        MaxComparisonDifference = 256,
        /// <summary>
        /// Last value didn't change over given period in usedValuesPeriod
        /// </summary>
        ValueStuck = 512,
        /// <summary>
        /// Total is below the threshold
        /// </summary>
        MinTotal = 1024,
        /// <summary>
        /// Total is above the threshold
        /// </summary>
        MaxTotal = 2048,
    }
}
