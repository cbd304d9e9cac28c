/*
 * Launches the console client under mono with all three standard streams redirected. Lines from
 * stdout and stderr are merged into one locked buffer, which tests poll for text. The constructor
 * writes the configuration before the process starts. Dispose kills a client that is still
 * running, then deletes its working folder and the configuration file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace ChipDnaClient.Tests
{
    /// <summary>
    /// Starts the ChipDNA console client (001) as a user does, `mono Zaltavex.ChipDna.Client.exe` with
    /// client.config.xml beside it, in a working folder of its own; types lines and reads its console.
    /// </summary>
    internal sealed class ClientProcess : IDisposable
    {
        /// <summary>
        /// The configuration goes here, beside the executable, not into the working folder, so two
        /// ClientProcess objects alive at once would overwrite each other's configuration.
        /// </summary>
        private static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// A new folder for each process, so whatever the client writes relative to its working
        /// directory stays apart between runs and is deleted in Dispose.
        /// </summary>
        private readonly string workingFolder = Path.Combine(Path.GetTempPath(), "chipdna-client-" + Guid.NewGuid().ToString("N"));

        public ClientProcess(string config)
        {
            File.WriteAllText(Path.Combine(BinFolder, "client.config.xml"), config);
            Directory.CreateDirectory(workingFolder);
            process = new Process
            {
                StartInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(BinFolder, "Zaltavex.ChipDna.Client.exe")}\"")
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    WorkingDirectory = workingFolder
                }
            };
            // Both handlers run on pool threads and append to the same builder, so they lock it,
            // as Output does; at end of stream e.Data is null, and only an empty line is added.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public void Type(params string[] lines)
        {
            foreach (var line in lines)
                process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>Waits until the console shows the text, and returns all it has shown.</summary>
        public string WaitFor(string text)
        {
            // Polls every 50 ms at most 200 times, about ten seconds, and then asserts, so a
            // timeout fails the test with the output shown.
            for (int i = 0; i < 200 && !Output.Contains(text); i++)
                Thread.Sleep(50);
            Assert.Contains(text, Output);
            return Output;
        }

        public int ExitCode()
        {
            // The timed wait fails the test if the client hangs. The second call, without a
            // timeout, also waits for the asynchronous output readers to finish, so Output is
            // complete afterwards.
            Assert.True(process.WaitForExit(10000), "The client did not exit:\n" + Output);
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
            Directory.Delete(workingFolder, true);
            File.Delete(Path.Combine(BinFolder, "client.config.xml"));
        }
    }
}
