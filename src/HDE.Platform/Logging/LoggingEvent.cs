namespace HDE.Platform.Logging
{
    /// <summary>
    /// The kind of a logged line.
    /// </summary>
    public enum LoggingEvent
    {
        Debug,
        Info,
        Exception
    }
}
