/*
 * Writes timestamped lines to one setup log in the system temp folder and builds the banner and
 * table texts that callers pass to it. Log serializes writers within the process and swallows
 * every failure, so logging can't stop the caller. The beginning banner embeds a table of Windows
 * version details read from the registry plus the installer version. The error and ending texts
 * close off a run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace PT_Installer_Shared
{
    public static class PT_Installer_Logger
    {
        private static readonly object locker4Logs = new object();
        /// <summary>
        /// Millisecond precision, with a colon rather than a dot before the milliseconds.
        /// </summary>
        public const string LogDateTimeFormat = "yyyy-MM-dd HH:mm:ss:fff";

        public static void Log(string message, string assembly, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            try
            {
                //lock is to avoid two threads writting to file simultaneously
                //FileShare.Read is to keep file open to enable other processes to read (should we ever need that)
                string path = Path.Combine(Path.GetTempPath(), @"PT_SetupLog.txt");
                lock (locker4Logs)
                {
                    // The file is opened and closed on every call, so each line is on disk when
                    // Log returns and nothing stays open between calls; Append creates the file if
                    // it is missing.
                    using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                    using (var streamWriter = new StreamWriter(stream, Encoding.Unicode))
                    {
                        // Callers that pass neither file nor line get no location prefix;
                        // otherwise the prefix is the bare file name joined to the line by an
                        // underscore, e.g. "Setup.cs_12 ".
                        string filename = (file == "" && line == 0) ? string.Empty : string.Format("{0}_{1} ", Path.GetFileName(file), line);
                        streamWriter.WriteLine(DateTime.Now.ToString(LogDateTimeFormat) + " " + assembly + " " + filename + message);
                        streamWriter.Flush();
                    }
                }
            }
            catch (Exception)
            {
                // Any I/O failure, such as another process locking the file, is dropped; under a
                // debugger execution pauses here instead, so the failure can be seen.
                if (Debugger.IsAttached)
                    Debugger.Break();
            }
        }

        public static string GetText_BeginningLogFile(string description)
        {
            var logStr = new StringBuilder();
            var line1 = "=== " + description + " process started " + DateTime.Now.ToString(LogDateTimeFormat) + " ===";
            // The rule of '=' has the banner's exact length, so it frames it; the ending text
            // places its rule after the banner, mirroring this.
            var line2 = new string('=', line1.Length);
            logStr.AppendLine();
            logStr.AppendLine(line2);
            logStr.AppendLine(line1);

            logStr.AppendLine(GetFriendlyVersionsAsTable());
            return logStr.ToString();
        }

        public static string GetText_ErroringLogFile(string description, Exception ex)
        {
            var logStr = new StringBuilder();

            logStr.AppendLine();
            // Only the exception message is written, not its type or stack trace.
            logStr.AppendLine("Error " + description + ": " + ex.Message);
            logStr.AppendLine("=== " + description + " process completed with error(s) ===");

            return logStr.ToString();
        }

        public static string GetText_EndingLogFile(string description)
        {
            var logStr = new StringBuilder();

            var line1 = "=== " + description + " process done " + DateTime.Now.ToString(LogDateTimeFormat) + " ===";
            var line2 = new string('=', line1.Length);
            logStr.AppendLine();
            logStr.AppendLine(line1);
            logStr.AppendLine(line2);

            return logStr.ToString();
        }

        [Obsolete("Same function is in DRABEVEX.Services Core\\Utilities\\Utilities.cs")]
        private static string FormatToTable(IDictionary<string, string> pairs)
        {
            var keys = pairs.Keys.ToArray();
            // Column widths come from the longest key and the longest value, with null counted as
            // zero; an empty dictionary would make Max throw, but the caller in this class always
            // adds entries.
            var keyLength = keys.Select(k => (k == null) ? 0 : k.Length).Max();

            var values = pairs.Values.ToArray();
            var valueLength = values.Select(v => (v == null) ? 0 : v.Length).Max();

            // Example: longest key 22 (Is64BitOperatingSystem) and longest value 10 give a
            // 40-character border; each row is "# " + key padded to 24 + ": " + value padded to 10
            // + " #", also 40.
            var dash = new string('#', 2 + keyLength + 4 + valueLength + 2);
            var message = new StringBuilder();
            message.AppendLine();
            message.AppendLine(dash);

            // A Dictionary's Keys and Values enumerate in matching order, so index i pairs each
            // key with its own value.
            for (int i = 0; i < keys.Count(); i++)
            {
                var k = (string.IsNullOrEmpty(keys[i])) ? string.Empty : keys[i];
                var v = (string.IsNullOrEmpty(values[i])) ? string.Empty : values[i];
                message.AppendLine("# " + k.PadRight(keyLength + 2) + ": " + v.PadRight(valueLength) + " #");
            }

            message.AppendLine(dash);
            message.AppendLine();
            return message.ToString();
        }

        public static string GetFriendlyVersionsAsTable()
        {
            // Fallback returned when the registry key can't be opened or reading it throws.
            var friendlyVersion = System.Environment.OSVersion.ToString();
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
                {
                    if (rk != null)
                    {
                        var osInfo = new Dictionary<string, string>();
                        var valuesToGet = new string[] { "ProductName", "EditionID", "DisplayVersion", "CurrentVersion", "CurrentBuild", "CurrentBuildNumber" };
                        // A missing registry value is stored as null and shows as an empty cell.
                        foreach (var s in valuesToGet) { osInfo.Add(s, rk.GetValue(s)?.ToString()); }
                        osInfo.Add("OSVersion", System.Environment.OSVersion.ToString());
                        osInfo.Add("Is64BitOperatingSystem", System.Environment.Is64BitOperatingSystem.ToString());
                        osInfo.Add("SELVAVO", PT_Installer_Constants.AppVersion);
                        friendlyVersion = PT_Installer_Logger.FormatToTable(osInfo);
                    }
                }
                return friendlyVersion;
            }
            catch
            {
                return friendlyVersion;
            }
        }

        /// <summary>
        /// Goes to the console only; nothing is written to the log file.
        /// </summary>
        public static void Show_DoNotCloseWindow_ToConsole()
        {
            Console.WriteLine("----------------------------------------------------------------------");
            Console.WriteLine("Please wait till complete all process...Do not close this window...!");
            Console.WriteLine("----------------------------------------------------------------------");
            Console.WriteLine("");
        }
    }
}
