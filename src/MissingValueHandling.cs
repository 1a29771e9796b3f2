namespace BelbeNo
{
    public enum MissingValueHandling : int
    {
        /// <summary>
        /// All missing moments will be turned into a 0
        /// </summary>
        TurnIntoZeroes = 0,
        /// <summary>
        /// All missing moments will be included and would turn into a missing value later on (for example in a next calculation)
        /// </summary>
        Include = 1,
        /// <summary>
        /// All missing values will be removed           
        /// </summary>
        Remove = 2,
        /// <summary>
        /// All 0 values and missing values will be removed           
        /// </summary>
        RemoveMissingAndZeroes = 3,
    }
}
