/*
 * Runs Service1's non-public OnStart through reflection and checks what it writes to the event
 * log. The MONO_EVENTLOG_TYPE variable makes Mono keep that log as files under a fresh temp
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace TerminalService.Tests
{
    public class WindowsService1Tests
    {
        [Fact]
        public void OnStart_tries_to_restart_the_terminal_service_and_logs_the_outcome()
        {
            var logDir = Path.Combine(Path.GetTempPath(), "ws1-eventlog-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + logDir);
            var service = new WindowsService1.Service1();

            typeof(WindowsService1.Service1).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(service, new object[] { new string[0] });

            // Reads every .log file under the folder at any depth and joins them, so each phrase
            // is found whichever file holds it.
            var entries = string.Join("\n", Directory.GetFiles(logDir, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
            Assert.Contains("Encounter critical error try to restart the service", entries);
            // Mono's ServiceController is not implemented, so the restart fails and says so.
            Assert.Contains("Error: Could not restart the service.", entries);
        }
    }
}
