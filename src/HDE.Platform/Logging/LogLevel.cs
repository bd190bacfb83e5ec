namespace HDE.Platform.Logging
{
    /// <summary>
    /// Which events a log writes.
    /// </summary>
    public enum LogLevel
    {
        All
    }
}
