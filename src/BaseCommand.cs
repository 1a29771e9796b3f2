namespace BelbeNo
{
    /// <summary>
    /// Commands of the connection itself, sent to the server (PushedBackedToPool comes back from it)
    /// </summary>
    internal enum BaseCommand : byte
    {
        /// <summary>
        /// Each value is the command byte itself, so none may be renumbered.
        /// </summary>
        SelectDataPointIds = 20,
        SelectFilters = 24,
        Ping = 200,
        NotUsedBackToPool = 202,
        PushedBackedToPool = 203,
    }
}
