using System;

namespace HDE.Platform.Logging
{
    /// <summary>
    /// Writes each line to the console behind the name of its event.
    /// </summary>
    public class ConsoleLog : LogBase
    {
        public ConsoleLog(LogLevel level)
        {
            // All, the only level, writes every event, so there is nothing to filter.
        }

        public override void Open()
        {
            // The console is always there; nothing to open.
        }

        protected override void Write(LoggingEvent loggingEvent, string message)
        {
            Console.WriteLine("{0}: {1}", loggingEvent, message);
        }
    }
}
