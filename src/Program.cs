/*
 * Command-line entry point that turns a video file into one BMP image per frame. It checks that
 * two or three arguments were given, creates the output folder, then builds a WmvAdapter, runs it
 * and blocks until the stream ends. Any exception from building or running the graph is logged and
 * sets the exit code to -1.
 */
using System;
using System.IO;
using HDE.Platform.Logging;

namespace SplitWmvToBmps
{
    class Program
    {
        private static LogBase _log;

        private static void Init()
        {
            _log = new ConsoleLog(LogLevel.All);
            _log.Open();
        }

        static void Main(string[] args)
        {
            Init();
            _log.WriteLine(LoggingEvent.Info, "Ver. 2 (HDE.Platform Ver. {0}) (web-site http://project.example/)", "HDE.Platform v.3 for 4-th framework");
            // Two arguments give the input file and the output folder, and a third holds switches.
            // Any other count prints usage and leaves the exit code at 0.
            var argumentsOk = (args != null) && (args.Length >= 2) && (args.Length <= 3);
            if (!argumentsOk)
            {
                _log.WriteLine(LoggingEvent.Exception, "Improper usage.");
                _log.WriteLine(LoggingEvent.Info, "Usage:\r\n    first argument - input wmv file;\r\n    second - output directory. When directory doesn't exists it will be created;\r\n    third - optional switches. Supported are:\r\n        gs: images will be in gray scale format.");
            }
            else
            {
                _log.WriteLine(LoggingEvent.Debug, "Processing...");
                Directory.CreateDirectory(args[1]); // create output folder if it is not exists
                try
                {
                    // Disposed on every path, so the graph is stopped and released even when
                    // Start or WaitUntilDone throws.
                    using (var adapter = new WmvAdapter(_log, args[0], args[1]))
                    {
                        // Only the exact switch "gs" is recognized, and any other third argument
                        // is ignored without warning.
                        if (args.Length == 3)
                        {
                            if (args[2] == "gs")
                            {
                                adapter.GrayScale = true;
                            }
                        }
                        adapter.Start();
                        adapter.WaitUntilDone();
                    }
                    _log.WriteLine(LoggingEvent.Info, "Done.");
                }
                catch (Exception ex)
                {
                    _log.WriteLine(LoggingEvent.Exception, ex.ToString());
                    Environment.ExitCode = -1;
                }
                // Beeps after success and failure alike.
                Console.Beep();
            }
        }
    }
}
