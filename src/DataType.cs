namespace BelbeNo
{
    /// <summary>
    /// Defines the type of datapoint
    /// </summary>
    public enum DataType : int
    {
        /// <summary>
        /// Measures consumption over a period, has no meaning on a time moment
        /// Eg: consumption, power consumed during 1 second, 30 secs and 1 hour are very different numbers
        /// </summary>
        Consumption = 0,
        /// <summary>
        /// Measures values on a moment         
        /// Eg: temperature
        /// </summary>
        Point = 1,
        /// <summary>
        /// Represents all values of 1 time period and must be read as 1 long unit, it should be seen as an array marking the status over a period as 1 total moment
        /// Eg: error state, can represent error codes between moments, where moments returns errorcode / downtimes are marked over moments
        /// </summary>
        Status = 2
    }
}
