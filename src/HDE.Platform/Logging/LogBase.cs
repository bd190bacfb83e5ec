namespace HDE.Platform.Logging
{
    /// <summary>
    /// A log that formats lines and hands them to its own output.
    /// </summary>
    public abstract class LogBase
    {
        /// <summary>
        /// Prepares the output before the first line is written.
        /// </summary>
        public abstract void Open();

        /// <summary>
        /// Writes one line; the format gets the args the way string.Format does.
        /// </summary>
        public void WriteLine(LoggingEvent loggingEvent, string format, params object[] args)
        {
            // Without args the text is written as it is, so braces in an exception's text
            // are not read as placeholders.
            Write(loggingEvent, args.Length == 0 ? format : string.Format(format, args));
        }

        protected abstract void Write(LoggingEvent loggingEvent, string message);
    }
}
