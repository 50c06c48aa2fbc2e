/*
 * Appends timestamped lines to PT_SetupLog.txt in the temp folder, and builds the header, footer
 * and error text blocks that frame each process run in that log. The header embeds a table of
 * operating system details read from the registry and laid out by FormatToTable. Log serializes
 * writers through one lock object. Log and GetFriendlyVersionsAsTable swallow their own failures.
 */
namespace PT_Installer_Shared
{
    using System;
    using System.CodeDom;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;
    using Microsoft.Win32;

    public static class PT_Installer_Logger
    {
        /// <summary>
        /// Timestamps use a colon, not a dot, before the three millisecond digits.
        /// </summary>
        public const string LogDateTimeFormat = "yyyy-MM-dd HH:mm:ss:fff";
        /// <summary>
        /// Serializes writers within one process. Because of the FileShare.Read mode, another
        /// process trying to write at the same moment fails to open the file.
        /// </summary>
        private static readonly object locker4Logs = new object();


        // Based on a stackoverflow post
        // https://stackoverflow.com/a/12602470
        public static void Log(string message, string assembly, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            try
            {
                var path = Path.Combine(Path.GetTempPath(), "PT_SetupLog.txt");
                lock (locker4Logs)
                {
                    using (var fileStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                    using (var stream = new StreamWriter(fileStream, Encoding.Unicode))
                    {
                        var at = (file == "" && line == 0) ? string.Empty : $"{Path.GetFileName(file)}_{line} ";
                        stream.WriteLine(DateTime.Now.ToString(LogDateTimeFormat) + " " + assembly + " " + at + message);
                        stream.Flush();
                    }
                }
            }
            catch (Exception) // fallback in case of exception/error no logging is done BUT debugging state
            {
                // A failure to log triggers a debugger break, if one is attached, instead of an
                // exception.
                if (Debugger.IsAttached)
                    Debugger.Break();
            }
        }
        
        /// <summary>
        /// Builds the opening block: a blank line, a row of '=' exactly as long as the header line,
        /// the header line itself, then the system version table.
        /// </summary>
        public static string GetText_BeginningLogFile(string description)
        {
            var sb = new StringBuilder();
            var beginningSepLine = "=== " + description + " process started " + DateTime.Now.ToString(LogDateTimeFormat) + " ===";
            var beginningEndSep = new string('=', beginningSepLine.Length);
            sb.AppendLine();
            sb.AppendLine(beginningEndSep);
            sb.AppendLine(beginningSepLine);
            sb.AppendLine(GetFriendlyVersionsAsTable());
            return sb.ToString();
        }
        
        public static string GetText_ErroringLogFile(string description, Exception ex)
        {
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("Error " + description + ": " + ex.Message);
            sb.AppendLine("=== " + description + " process completed with error(s) ===");
            return sb.ToString();
        }
        
        /// <summary>
        /// Mirrors the opening block, with the '=' row placed after the "done" line.
        /// </summary>
        public static string GetText_EndingLogFile(string description)
        {
            var sb = new StringBuilder();
            var endingSepLine = "=== " + description + " process done " + DateTime.Now.ToString(LogDateTimeFormat) + " ===";
            var endingEndSep = new string('=', endingSepLine.Length);
            sb.AppendLine();
            sb.AppendLine(endingSepLine);
            sb.AppendLine(endingEndSep);
            return sb.ToString();
        }
        
        [Obsolete("Same function is in IDGARD.Services Core\\Utilities\\Utilities.cs")]
        private static string FormatToTable(IDictionary<string, string> pairs)
        {
            var names = pairs.Keys.ToArray();
            var maxNameLen = names.Select(k => k == null ? 0 : k.Length).Max();
            var values = pairs.Values.ToArray();
            var maxValueLen = values.Select(v => v == null ? 0 : v.Length).Max();
            // Each row is "# " plus the key padded to maxNameLen+2, then ": ", the value padded to
            // maxValueLen and " #", which adds up to this width. With a longest key of 10 and a
            // longest value of 5, border and rows are both 23 characters.
            var size = 2 + maxNameLen + 4 + maxValueLen + 2;
            var border = new string('#', size);
            var res = new StringBuilder();
            res.AppendLine();
            res.AppendLine(border);
            for (var i = 0; i < names.Count(); i++)
            {
                // Null keys and values print as blanks and counted as length 0 above.
                var key = string.IsNullOrEmpty(names[i]) ? string.Empty : names[i];
                var val = string.IsNullOrEmpty(values[i]) ? string.Empty : values[i];
                res.AppendLine("# " + key.PadRight(maxNameLen + 2) + ": " + val.PadRight(maxValueLen) + " #");
            }

            res.AppendLine(border);
            res.AppendLine();
            return res.ToString();
        }

        /// <summary>
        /// Returns a table of Windows version values from the registry, plus OS version, bitness
        /// and app version. If the key is missing or reading fails, it returns just
        /// Environment.OSVersion as text.
        /// </summary>
        public static string GetFriendlyVersionsAsTable()
        {
            var res = Environment.OSVersion.ToString();
            const string regLocation = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            try
            {
                using (var rk = Registry.LocalMachine.OpenSubKey(regLocation, false))
                {
                    if (rk != null)
                    {
                        var d = new Dictionary<string, string>();
                        var names = new[] { "ProductName", "EditionID", "DisplayVersion", "CurrentVersion", "CurrentBuild", "CurrentBuildNumber" };
                        foreach (var name in names)
                        {
                            // A missing registry value becomes a null entry and prints blank in
                            // the table.
                            d.Add(name, rk.GetValue(name)?.ToString() ?? null);
                        }

                        d.Add("OSVersion", Environment.OSVersion.ToString());
                        d.Add("Is64BitOperatingSystem", Environment.Is64BitOperatingSystem.ToString());
                        d.Add("SELVAVO", PT_Installer_Constants.AppVersion); 
                        
                        res = FormatToTable(d);
                    }
                }
                
                return res;
            }
            catch
            {
                return res;
            }
        }

        public static void Show_DoNotCloseWindow_ToConsole()
        {
            Console.WriteLine("----------------------------------------------------------------------");
            Console.WriteLine("Please wait till complete all process...Do not close this window...!");
            Console.WriteLine("----------------------------------------------------------------------");
            Console.WriteLine("");
        }
    }
}
