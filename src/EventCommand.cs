namespace BelbeNo
{
    /// <summary>
    /// Events of the connection: the encrypted login to the server, and what the server sends of itself
    /// </summary>
    internal enum EventCommand : byte
    {
        StartUserSpecificCommandSending = 8,
        Unauthorized = 9,
        Ping = 200,
    }
}
