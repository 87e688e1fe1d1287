/*
 * These tests run the built ChromeSettingsTool as a separate dotnet process against a private copy
 * of the stub "Local State" file. Each test checks the exit code, standard output, the resulting
 * file and the text that run appended to the shared log. The constructor copies the stub into a
 * fresh temporary directory, and Dispose deletes that directory. Run starts the tool and hands it
 * to an optional callback for stdin/stdout exchange. It then closes stdin, drains output, waits
 * for exit and returns only the new part of the log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ChromeSettingsTool.Tests
{
    // One class, so that the tests, which share the log and the check for a running chrome,
    // never run in parallel.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The test output directory holds the tool's dll, the stub and the log, and Run uses it as
        /// the tool's working directory.
        /// </summary>
        private static readonly string Dir = AppContext.BaseDirectory;
        private static readonly string LogFile = Path.Combine(Dir, "ChromeSettingsTool.log");
        private static readonly string Stub = Path.Combine(Dir, "Local State");

        /// <summary>
        /// xUnit makes one instance per test, so each test gets its own uniquely named directory
        /// and copy to edit.
        /// </summary>
        private readonly string tempDir = Directory.CreateTempSubdirectory("cst").FullName;
        private readonly string file;

        public ProgramTests()
        {
            file = Path.Combine(tempDir, "Local State");
            File.Copy(Stub, file);
        }

        public void Dispose()
        {
            // The delete is recursive, so it also removes files a test adds here, such as
            // saved.log or the chrome copy.
            Directory.Delete(tempDir, true);
        }

        private static (int exitCode, string output, string log) Run(params string[] args)
        {
            return Run(process => { }, args);
        }

        private static (int exitCode, string output, string log) Run(Action<Process> interact, params string[] args)
        {
            // The Substring at the end returns only what this run wrote, which works only while
            // the log grows by appending; a shorter log would make Substring throw.
            string logBefore = File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Dir
            };
            // ArgumentList passes each value as one argument, so a file path containing spaces is
            // not split.
            info.ArgumentList.Add(Path.Combine(Dir, "ChromeSettingsTool.dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            using (var process = Process.Start(info))
            {
                // The callback runs while stdin is still open, so it can read prompts and answer
                // them; the default callback does nothing.
                interact(process);
                // After this, any read of input by the tool meets end of stream instead of waiting
                // on the test.
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full output pipe cannot stall
                // the child while the test waits for it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                string logAfter = File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
                return (process.ExitCode, output, logAfter.Substring(logBefore.Length));
            }
        }

        [Fact]
        public void ApplySilentInsertsEntriesBeforeFirstKeyAfterT()
        {
            string[] original = File.ReadAllLines(file);

            var result = Run("/silent", "file=" + file);

            Assert.Equal(0, result.exitCode);
            Assert.Contains("updated successfully", result.output);
            string[] lines = File.ReadAllLines(file);
            // The two new lines must follow the "tel" line directly, with nine spaces of
            // indentation, and come before "zoom".
            int tel = Array.FindIndex(lines, l => l.Contains("\"tel\""));
            Assert.Equal("         \"td\": false,", lines[tel + 1]);
            Assert.Equal("         \"tds\": false,", lines[tel + 2]);
            Assert.Contains("\"zoom\"", lines[tel + 3]);
            // With the two inserted lines removed, the file equals the original line for line, so
            // nothing else moved or changed.
            Assert.Equal(original, lines.Where((l, i) => i != tel + 1 && i != tel + 2));
            // The closing quote in "\"td\"" keeps the "tds" line from matching, so this proves the
            // later block got no "td" entry.
            Assert.Single(lines, l => l.Contains("\"td\""));

            // No key in the first block sorts after "t": nothing is inserted, not even in the
            // later block.
            File.WriteAllText(file, File.ReadAllText(Stub).Replace(",\n         \"zoom\": false", ""));
            original = File.ReadAllLines(file);
            Assert.Equal(0, Run("/silent", "file=" + file).exitCode);
            Assert.Equal(original, File.ReadAllLines(file));
        }

        [Fact]
        public void ApplyWithoutSilentWaitsForEnter()
        {
            byte[] original = File.ReadAllBytes(file);

            var result = Run(process =>
            {
                string line;
                // The loop skips output lines until the prompt appears; a null line means the tool
                // ended without prompting.
                while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("press ENTER key"))
                {
                }
                Assert.NotNull(line);
                // The pause gives a tool that did not wait time to write, so the byte comparison
                // would catch it.
                Thread.Sleep(500);
                Assert.Equal(original, File.ReadAllBytes(file));
                process.StandardInput.WriteLine();
            }, "file=" + file);

            Assert.Equal(0, result.exitCode);
            Assert.Contains("updated successfully", result.output);
            Assert.Contains("\"tds\": false,", File.ReadAllText(file));
        }

        [Fact]
        public void UndoRestoresOriginalFile()
        {
            byte[] original = File.ReadAllBytes(file);

            // Apply, then undo; the undo must give back a byte-identical file.
            Run("/silent", "file=" + file);
            var result = Run("/u", "file=" + file);

            Assert.Equal(0, result.exitCode);
            Assert.Equal(original, File.ReadAllBytes(file));
        }

        [Fact]
        public void HelpPrintsUsageAndWritesNoLog()
        {
            var result = Run("/?");

            Assert.Equal(0, result.exitCode);
            Assert.Contains("ChromeSettingsTool [/u] [/verbose] [/silent] [file=fullFileName]", result.output);
            // An empty result means the help run appended nothing to the log.
            Assert.Equal("", result.log);
        }

        [Fact]
        public void LogGetsTimestampedBlockAndDebugLinesOnlyWithVerbose()
        {
            var quiet = Run("/silent", "file=" + file);
            var verbose = Run("/silent", "/verbose", "file=" + file);

            foreach (var result in new[] { quiet, verbose })
            {
                // Each run's log block must start with a line that parses as a date and time.
                Assert.True(DateTime.TryParse(result.log.Split('\n')[0], out _));
                Assert.Contains("Start updating Chrome browser settings...", result.output);
                Assert.Contains("Start updating Chrome browser settings...", result.log);
            }
            Assert.DoesNotContain("Run options: ", quiet.output + quiet.log);
            Assert.DoesNotContain("settings file found!", quiet.output + quiet.log);
            Assert.Contains("Run options: [removeSettings=False; verbose=True", verbose.output);
            Assert.Contains("Run options: [removeSettings=False; verbose=True", verbose.log);
            Assert.Contains("settings file found!", verbose.output);
            Assert.Contains("settings file found!", verbose.log);

            // A log that cannot be written leaves the run's result and exit code as they are.
            string savedLog = Path.Combine(tempDir, "saved.log");
            // Replacing the log file with a directory of the same name makes it unwritable;
            // finally restores the file so later runs diff the real log.
            File.Move(LogFile, savedLog);
            Directory.CreateDirectory(LogFile);
            try
            {
                var result = Run("/silent", "file=" + file);
                Assert.Equal(0, result.exitCode);
                Assert.Contains("updated successfully", result.output);
            }
            finally
            {
                Directory.Delete(LogFile);
                File.Move(savedLog, LogFile);
            }
        }

        [Fact]
        public void FailuresExitWithMinusOneAndLeaveFileUnchanged()
        {
            string missing = Path.Combine(tempDir, "missing");
            var result = Run("/silent", "file=" + missing);
            // The tool exits with -1, which shows up as 255 because only the low 8 bits of an exit
            // code reach the parent on Unix.
            Assert.Equal(255, result.exitCode);
            Assert.Contains("Chrome settings file was not found", result.output);
            Assert.Contains("Chrome settings file was not found", result.log);

            Assert.Equal(255, Run("/u", "file=" + missing).exitCode);

            byte[] original = File.ReadAllBytes(file);
            File.SetAttributes(file, FileAttributes.ReadOnly);
            result = Run("/silent", "file=" + file);
            Assert.Equal(255, result.exitCode);
            Assert.Contains("User do not have permissions", result.output);
            Assert.Equal(original, File.ReadAllBytes(file));
            // Clearing the attribute leaves the running-chrome case as the only cause of failure
            // below.
            File.SetAttributes(file, FileAttributes.Normal);

            string chrome = Path.Combine(tempDir, "chrome");
            // A copy of sleep named "chrome" yields a running process with that name for the
            // tool's check.
            File.Copy("/bin/sleep", chrome);
            using (var process = Process.Start(chrome, "60"))
            {
                try
                {
                    result = Run("/silent", "file=" + file);
                    Assert.Equal(255, result.exitCode);
                    Assert.Contains("is running", result.output);
                    Assert.Equal(original, File.ReadAllBytes(file));
                }
                finally
                {
                    // The kill in finally keeps the 60-second sleeper from outliving the test even
                    // when an assert fails.
                    process.Kill();
                    process.WaitForExit();
                }
            }
        }
    }
}
