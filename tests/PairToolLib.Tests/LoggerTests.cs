/*
 * Checks that Logger writes to the console before Init and to the Application event log after it,
 * with a "Soft AP: " prefix and the level as the entry type. The finally block restores the
 * console writer and the environment variable and removes the temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PairToolLib;
using Xunit;

namespace PairToolLib.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WarningGoesToConsoleThenEntriesToEventLogAfterInit()
        {
            var console = Console.Out;
            var output = new StringWriter();
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var logType = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");

            try
            {
                Console.SetOut(output);
                Logger.WriteLine(Logger.LogLevel.Warning, "before {0}", "Init");
                Assert.Contains("Soft AP: Warning, before Init", output.ToString());

                // Mono's EventLog reads MONO_EVENTLOG_TYPE; "local:" plus a path keeps the log in
                // files under that fresh folder, so the test touches no shared log.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
                Logger.Init();
                Logger.WriteLine(Logger.LogLevel.Error, "after Init");

                Assert.Contains(new EventLog("Application").Entries.Cast<EventLogEntry>(),
                    entry => entry.Message == "Soft AP: after Init" && entry.EntryType == EventLogEntryType.Error);
            }
            finally
            {
                Console.SetOut(console);
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", logType);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
