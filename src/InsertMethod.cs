namespace BelbeNo
{
    public enum InsertMethod : int
    {
        /// <summary>
        /// Data will just be inserted, old values will be kept if new ones interfere
        /// 
        /// </summary>
        DontDeleteExistingValues = 0,
        /// <summary>
        /// Deletes when valuesPeriod>0, deletes all objects in the other moments (before x and x + 1)
        /// Eg: accepted value 16:00:01, valuesPeriod=1
        /// Insert values: 16:00:00, 16:00:01 and 16:00:02
        /// Result: 16:00:00, 16:00:01 (16:00:02 deleted)
        /// 
        /// Eg: accepted value 15:52:03 valuesPeriod=28800
        /// Insert values: 08:00:07.123, 16:00:14.123, 00:00:03, 15:52:03.9
        /// Result: 08:00:14.123, 16:00:14.123, 00:00:03, 15:52:03
        ///         (08:00:07.123)            (16:00:03.9)
        /// </summary>
        DeleteValuesInCompletePeriod = 1,
        /// <summary>
        /// Results equal to InsertOverwriteSpecificMomentOnly where timeZero is determined by changing the seconds part of the timestamp to 0, assuming that data is sent on even minutes
        /// Eg: accepted value 16:00:01, valuesPeriod=1
        /// Insert values: 16:00:00, 16:00:01 and 16:00:02
        /// Result: 16:00:00, 16:00:01 (16:00:02 will replace 16:00)
        /// 
        /// Eg: accepted value 15:52:03 valuesPeriod=28800
        /// Insert values: 08:00:07.123, 16:00:14.123, 00:00:03, 15:52:03.9
        /// Result: 08:00:14.123, 16:00:14.123, 00:00:03, 15:52:03
        ///         (08:00:07.123)            (16:00:03.9)
        /// </summary>
        DeleteValuesOnExactMoments = 2,
        /// <summary>
        /// Method for high speed directly inserting the data into resources, this inserts the data extremely fast and should only be used for large inserts when 1 datapoint had no data at all. 
        /// This will result in data which is not available for 100%, data will be available after service restarts. 
        /// Needs to be followed by large resource processing steps, for example when subscribing on many IDs with Interpol interpolation types.
        /// Make sure there are no values for this period of time before using this option.
        /// </summary>
        BulkInsert = 3,
        /// <summary>
        /// Removes all values and just inserts the new ones
        /// </summary>
        DeleteAllValues = 4,
        /// <summary>
        /// Compares the new timestamps against the timestamps, for example to update values within a time frame while all values of the old timeframe are deleted, 
        /// but only add new values where there are no old ones (so it doesnt overly them, so, when this results in old values, the new ones wont be accepted!
        /// Warning: do not use this when needing to overwrite existing values, use InsertWithHighPriority if you want to update existing values
        /// 
        /// Eg: accepted value 16:00:01, valuesPeriod=1
        /// Insert values: 16:00:00, 16:00:01 and 16:00:02
        /// Result: 16:00:02 (16:00:01 and 16:00:02 will not be overwritten)
        /// 
        /// Eg: accepted value 15:52:03 valuesPeriod=28800
        /// Insert values: 08:00:07.123, 16:00:14.123, 00:00:03, 15:52:03.9
        /// Result: 08:00:14.123, 16:00:14.123, 00:00:03, 15:52:03
        ///         (08:00:07.123)            (16:00:03.9, 15:52:03.9 is already available)
        /// </summary>
        InsertOnlyNewerValues = 5,
        BulkInsertDirect = 6,
    }
}
