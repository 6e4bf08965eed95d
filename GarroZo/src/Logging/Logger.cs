using System;
using System.IO;

namespace GarroZo.Logging
{
    /// <summary>
    /// Console log. Low and Info go to standard output, Warn and Error to standard error. Each
    /// line starts with a timestamp and the level. Log writes without a newline, so several calls
    /// can build one line; Log with an empty text ends such a line.
    /// </summary>
    public static class Logger
    {
        private static readonly object sync = new object();
        private static bool outAtLineStart = true, errAtLineStart = true;

        public static void Log(LogLevel level, string format, params object[] args)
        {
            string text = (args == null || args.Length == 0) ? format ?? "" : String.Format(format, args);
            lock (sync)
            {
                bool isError = level >= LogLevel.Warn;
                TextWriter writer = isError ? Console.Error : Console.Out;
                bool atLineStart = isError ? errAtLineStart : outAtLineStart;
                if (text.Length == 0)
                {
                    // "Flush": end a line built by earlier calls.
                    if (!atLineStart)
                        writer.WriteLine();
                    atLineStart = true;
                }
                else
                {
                    if (atLineStart)
                        writer.Write("{0:yyyy-MM-dd HH:mm:ss} [{1}] ", DateTime.Now, level);
                    writer.Write(text);
                    atLineStart = text.EndsWith("\n");
                }
                writer.Flush();
                if (isError)
                    errAtLineStart = atLineStart;
                else
                    outAtLineStart = atLineStart;
            }
        }

        public static void LogLine(LogLevel level, string text)
        {
            Log(level, "{0}\n", text);
        }
    }
}
