using System.Diagnostics;
using System.Security;

namespace PairToolLib
{
    /// <summary>
    /// Every line goes to the console, and to the Application event log once Init has succeeded.
    /// </summary>
    public static class Logger
    {
        public enum LogLevel
        {
            Info,
            Warning,
            Error
        }

        private const string LOG_SOURCE = "Kvaser WiFi Pairing Tool";
        private const string LOG_NAME = "Application";

        private static bool EventLogInitialized = false;

        private static EventLogEntryType Level2EventLogType(LogLevel lvl)
        {
            // A level with no case maps to Information.
            var type = EventLogEntryType.Information;

            switch (lvl)
            {
                case LogLevel.Info:
                    type = EventLogEntryType.Information;
                    break;
                case LogLevel.Warning:
                    type = EventLogEntryType.Warning;
                    break;
                case LogLevel.Error:
                    type = EventLogEntryType.Error;
                    break;
            }

            return type;

        }

        private static string Level2String(LogLevel lvl)
        {
            var prefix = "";
            switch (lvl)
            {
                case LogLevel.Warning:
                    prefix = "Warning, ";
                    break;
                case LogLevel.Error:
                    prefix = "Error, ";
                    break;
                default:
                    break;
            }

            return prefix;
        }

        public static void Init()
        {
            try
            {
                // Creating a source needs administrator rights. When that fails with a
                // SecurityException, logging stays console-only with a text prefix for the level.
                if (!EventLog.SourceExists(LOG_SOURCE))
                {
                    EventLog.CreateEventSource(LOG_SOURCE, LOG_NAME);
                }

                EventLogInitialized = true;
            }
            catch (SecurityException e)
            {
                // EventLogInitialized is still false here, so this warning goes to the console
                // only.
                WriteLine(LogLevel.Warning, "Failed opening event log: {0}", e.Message);
            }
        }

        public static void WriteLine(LogLevel level, string str)
        {
            string line;

            if (EventLogInitialized)
            {
                // In the event log the level is the entry type, so the text carries no prefix.
                line = "Soft AP: " + str;
                EventLog.WriteEntry(LOG_SOURCE, line, Level2EventLogType(level));
            }
            else
            {
                line = "Soft AP: " + Level2String(level) + str;
            }

            System.Console.WriteLine(line);

        }

        /// <summary>
        /// A call with no arguments binds to the overload above, so braces in that text are never
        /// formatted.
        /// </summary>
        public static void WriteLine(LogLevel level, string format, params object[] args)
        {
            WriteLine(level, string.Format(format, args));
        }
    }
}
