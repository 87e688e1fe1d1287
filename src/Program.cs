/*
 * Edits Chrome's Local State file as plain text lines, adding or removing "td" and "tds" entries
 * set to false inside its "excluded_schemes" block. Main reads the switches, then either strips
 * those entries or, after an optional Enter prompt, a check that no chrome process runs and file
 * checks, rewrites the file through ApplyChromeSettings. Messages go to the console and to a
 * shared StringBuilder that WriteLog appends to a log file beside the executable in the finally
 * block. Any exception sets exitCode to -1, which is then passed to Environment.Exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ChromeSettingsTool
{
    class Program
    {
        enum LogLevel
        {
            Debug,
            Info,
            Error
        }

        /// <summary>
        /// Appended to the local application data folder to form the default settings path.
        /// </summary>
        private const string LOCAL_STATE_FILE_PATH = @"\Google\Chrome\User Data\Local State";
        /// <summary>
        /// Found with Contains, so the line must have exactly this spacing and the opening brace on
        /// the same line.
        /// </summary>
        private const string PLACE_HOLDER = @"""excluded_schemes"": {";
        private const string CHROME_PROCESS = "chrome";
        /// <summary>
        /// Insertion and removal both match this exact text, trailing comma included.
        /// </summary>
        private const string TD_PROTOCOL_HANDLER = @"""td"": false,";
        private const string TDS_PROTOCOL_HANDLER = @"""tds"": false,";
        /// <summary>
        /// Replace removes every occurrence, so "file=C:\x" yields "C:\x".
        /// </summary>
        private const string FILE_PARAM = "file=";
        private const string LOG_FILE_NAME = "ChromeSettingsTool.log";

        /// <summary>
        /// Stays 0 unless the catch in Main sets it to -1.
        /// </summary>
        static int exitCode;
        static bool verbose;
        /// <summary>
        /// Collects the timestamp and every shown message, and is written to disk once by WriteLog.
        /// </summary>
        static StringBuilder log = new StringBuilder();

        static void Main(string[] args)
        {
            String file = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            file = file + LOCAL_STATE_FILE_PATH;
            bool removeSettings = false;
            bool silent = false;

            if (args.Length > 0)
            {
                // Switches are matched case-sensitively and unknown ones are ignored. A later
                // file= argument overrides an earlier one.
                foreach (String arg in args)
                {
                    if (arg == "/verbose")
                    {
                        verbose = true;
                    }
                    else if (arg == "/u")
                    {
                        removeSettings = true;
                    }
                    else if (arg == "/silent")
                    {
                        silent = true;
                    }
                    else if (arg.Contains(FILE_PARAM))
                    {
                        file = arg.Replace(FILE_PARAM, "");
                    }
                    else if (arg == "/?")
                    {
                        Console.WriteLine("Applies td protocol handler settings to Chrome browser");
                        Console.WriteLine();
                        Console.WriteLine("ChromeSettingsTool [/u] [/verbose] [/silent] [file=fullFileName]");
                        Console.WriteLine();
                        Console.WriteLine("   /u \t\t remove td protocol handler registration");
                        Console.WriteLine("   /verbose \t verbose mode");
                        Console.WriteLine("   /silent \t silent mode");
                        Console.WriteLine("   file=[full path name] \t optional - provide settings file full name");
                        // Returns before anything is added to the log, so this run writes no log
                        // file.
                        return;
                    }
                }
            }

            // The timestamp goes only to the buffer, not to the console.
            log.AppendLine(string.Format("{0}", DateTime.Now));
            string runOptions = @"Run options: [removeSettings={0}; verbose={1}; silent={2}; file={3}]";
            LogMessage(string.Format(runOptions, removeSettings, verbose, silent, file), LogLevel.Debug);

            try
            {
                // Removal skips the prompt, the process check and the existence and read-only
                // checks. A missing file surfaces as an exception from ReadAllLines, which is
                // caught below, and a successful removal returns before Environment.Exit, so Main
                // ends with code 0.
                if (removeSettings)
                {
                    RemoveChromeSettings(file);
                    return;
                }
                LogMessage("Start updating Chrome browser settings...", LogLevel.Info);

                // confirm browser shutdown - user must press Enter before applying Chrome settings
                if (!silent)
                {
                    Console.WriteLine("Please close all Chrome browser instances and press ENTER key.");
                    Console.ReadLine();
                }
                // Runs in silent mode too, so silent runs still fail while Chrome is open.
                VerifyChromeProcessNotRunning();

                if (!File.Exists(file))
                {
                    throw new Exception("Chrome settings file was not found, check that file exists. [file=" + file + "]");
                }
                LogMessage("settings file found!", LogLevel.Debug);

                // Only the read-only attribute is checked; other access failures appear when the
                // file is written.
                if (File.GetAttributes(file).HasFlag(FileAttributes.ReadOnly))
                {
                    throw new Exception(String.Format("User do not have permissions to modify Chrome settings. [file={0}]", file));
                }

                LogMessage("Read data from file...", LogLevel.Debug);
                var lines = File.ReadAllLines(file);
                String[] resultLines = ApplyChromeSettings(lines);

                LogMessage("Writing data to file...", LogLevel.Debug);
                // Replaces the whole file with the returned lines.
                File.WriteAllLines(file, resultLines);

                LogMessage("Chrome browser settings were updated successfully !", LogLevel.Info);
            }
            catch (Exception ex)
            {
                // Formatting the exception itself puts its type, message and stack trace in the
                // log.
                String errMsg = String.Format("{0}: {1}\r\n", DateTime.Now, ex);
                LogMessage(errMsg, LogLevel.Error);
                exitCode = -1;
            }
            finally
            {
                WriteLog();
            }
            Environment.Exit(exitCode);
        }

        /// <summary>
        /// Matches process names case-insensitively and throws at the first match, after logging an
        /// error.
        /// </summary>
        private static void VerifyChromeProcessNotRunning()
        {
            Process[] processes = Process.GetProcesses();
            foreach (Process p in processes)
            {
                if (String.Compare(p.ProcessName, CHROME_PROCESS, ignoreCase: true) == 0)
                {
                    LogMessage("Chrome settings failed!", LogLevel.Error);
                    throw new Exception(String.Format("Process: {0} ID: {1} is running. please close all chrome browser instances", p.ProcessName, p.Id));
                }
            }
        }

        /// <summary>
        /// Keeps every input line in order and only adds the two entries before one line. The flags
        /// give three phases: looking for the placeholder, scanning inside the block, and done,
        /// after which lines are only copied. The inserted lines use a fixed indent of nine spaces.
        /// </summary>
        private static String[] ApplyChromeSettings(String[] lines)
        {
            bool startAppend = false;
            bool finished = false;
            List<String> settings = new List<string>();

            foreach (String line in lines)
            {
                // The block's closing brace, or an entry that is already there, ends the scan
                // with nothing inserted.
                if (startAppend && (line.TrimStart().StartsWith("}") || line.Contains(TD_PROTOCOL_HANDLER)))
                {
                    startAppend = false;
                    finished = true;
                }
                else if (startAppend)
                {
                    // Takes the character after the line's first quote. With no quote, IndexOf
                    // gives -1 and the first character is taken; an empty line makes Substring
                    // throw, which Main catches. Only the "td" entry ends the scan here, not
                    // "tds".
                    String keyFirstLetter = line.Substring(line.IndexOf("\"") + 1, 1);
                    // Inserts before the first key that sorts after "t". For example, with "tel"
                    // then "zoom", "tel" is kept and the two entries go in just before "zoom". If
                    // no key in the block sorts after "t", nothing is inserted.
                    if (keyFirstLetter.CompareTo("t") > 0)
                    {
                        String padding = new String(' ', 9);
                        settings.Add(padding + TD_PROTOCOL_HANDLER);
                        settings.Add(padding + TDS_PROTOCOL_HANDLER);
                        startAppend = false;
                        finished = true;
                    }
                }
                else if (!finished)
                {
                    if (line.Contains(PLACE_HOLDER))
                    {
                        startAppend = true;
                    }
                }
                // Added after any insertion, so the new entries come just before the key that
                // triggered them.
                settings.Add(line);
            }

            return settings.ToArray();
        }

        private static void RemoveChromeSettings(String file)
        {
            var lines = File.ReadAllLines(file);
            String[] resultLines = RemoveTdProtocolLines(lines);

            File.WriteAllLines(file, resultLines);
            LogMessage("Undo chrome browser settings completed successfully !", LogLevel.Info);
        }

        /// <summary>
        /// Drops any line containing either entry, anywhere in the file, and every duplicate.
        /// </summary>
        private static string[] RemoveTdProtocolLines(string[] lines)
        {
            List<String> settings = new List<string>();
            foreach (String line in lines)
            {
                if (line.Contains(TD_PROTOCOL_HANDLER) || line.Contains(TDS_PROTOCOL_HANDLER))
                {
                    continue;
                }

                settings.Add(line);
            }

            return settings.ToArray();
        }

        private static void LogMessage(string message, LogLevel logLevel)
        {
            // Error and Info always show; Debug shows only with /verbose.
            if ((logLevel != LogLevel.Debug) || verbose)
            {
                Console.WriteLine(message);
                log.AppendLine(message);
            }
        }

        private static void WriteLog()
        {
            // AppendAllText creates the file if needed, so entries from successive runs build up
            // in one file.
            String exeDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string logFile = Path.Combine(exeDirectory, LOG_FILE_NAME);
            try
            {
                File.AppendAllText(logFile, log.ToString());
            }
            catch (Exception ex)
            {
                // A log that cannot be written does not change the run's result or exit code.
                Console.WriteLine(String.Format("Log file could not be written: {0}", ex.Message));
            }
        }
    }
}
