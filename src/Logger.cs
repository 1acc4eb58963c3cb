using System;
using System.IO;

namespace Valnetra.Log
{
    public static class Logger
    {
        /// <summary>
        /// When set, every line is appended to this file as well as written to the console.
        /// </summary>
        public static string LogFile { get; set; }

        public static void LogError(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public static void LogWarning(string format, params object[] args)
        {
            Write("WARNING", format, args);
        }

        public static void LogInfo(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void LogDebug(string format, params object[] args)
        {
            Write("DEBUG", format, args);
        }

        private static void Write(string level, string format, object[] args)
        {
            // With no args the text is ready as it is and may hold braces, such as an exception
            // message, so it is not passed through string.Format.
            string text = args.Length > 0 ? string.Format(format, args) : format;
            string line = string.Format("[{0}] {1}", level, text);
            Console.WriteLine(line);
            if (LogFile != null)
            {
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
    }
}
