namespace BelbeNo
{
    /// <summary>
    /// Lists the possible intervals where data will be returned in
    /// </summary>
    public enum IntervalType : int
    {
        /// <summary>
        /// No interval is executed, so returned values will be returned based on moments of the resource (which can depend on the configuration, eg only return per hour)
        /// </summary>
        None = 0,
        /// <summary>
        /// The value of every second will be returned, no limit is set
        /// </summary>
        Seconds = 1,
        /// <summary>
        /// The value of every minute will be returned, no limit is set
        /// </summary>
        Minutes = 2,
        /// <summary>
        /// The value of every quarter will be returned, no limit is set
        /// </summary>
        FifteenMinutes = 3,
        /// <summary>
        /// The value of every Hour will be returned, no limit is set
        /// </summary>
        Hour = 4,
        /// <summary>
        /// The value of every day will be returned, no limit is set
        /// </summary>
        Day = 5,
        /// <summary>
        /// The value of every month will be returned, no limit is set
        /// </summary>
        Month = 6,
        /// <summary>
        /// The value of every Quarter will be returned, no limit is set
        /// </summary>
        Quarter = 7,
        /// <summary>
        /// The value of every year will be returned, no limit is set
        /// </summary>
        Year = 8,
    }
}
