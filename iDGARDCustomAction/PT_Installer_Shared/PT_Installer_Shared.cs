/*
 * Shared installer support code. It holds version constants and settable flags, helpers that end
 * Explorer or the application's processes, a lookup for the install folder, registry code that
 * creates and removes a file association for one extension, and an append-only log file in the
 * temp folder. The logger is the sink the other code writes to, either directly or through the log
 * callbacks it receives. The folder lookup reads the registry first and falls back to two fixed
 * Program Files folders. The association code records its state as an MSI feature flag through
 * PT_Installer_WinRegistry.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography; 
using System.Text;

namespace PT_Installer_Shared
{
    /// <summary>
    /// AppVersion and AutoUpdateVersion are const, so their values are copied into calling code at
    /// build time. The other members are plain mutable static fields holding one value per process,
    /// starting at an empty string or the default shown.
    /// </summary>
    public static class PT_Installer_Constants
    {
        public const string AppVersion = "5.5.10";

        public const string AutoUpdateVersion = "5.5.10";

        public static string InstalledVersion = System.String.Empty;

        public static bool InstallIconOverlay = true;

        public static string SelvaVoLocation = System.String.Empty;

        public static bool MultiUser = false;

        public static bool SSOEnabled = false;

        public static bool SSO = false;

        public static bool SAML = false;

        public static bool CheckCertificate = false;

        public static string SSOUrl = System.String.Empty;

        public static string SAMLUrl = System.String.Empty;

        public static bool EnableProxy = false;
    }

    public static class PT_Installer_Helper
    {
        /// <summary>
        ///  Kills the windows explorer.
        /// </summary>
        public static void KillWindowsExplorer(bool restart = false) 
        {
            // Works on a snapshot of all processes. ProcessName carries no .exe suffix and is
            // compared ignoring case.
            Process[] pr = Process.GetProcesses();

            foreach (Process pro in pr)
            {
                // Kills every Explorer process of every session the process can reach, including
                // other users' desktops when run elevated; one it is not allowed to end, or that
                // has already exited, is passed over so the rest and the restart still happen.
                if (pro.ProcessName.Equals("EXPLORER", StringComparison.InvariantCultureIgnoreCase))
                {
                    try
                    {
                        pro.Kill();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // The new Explorer is started only after the kill loop, so it is not part of the
            // snapshot that was just ended.
            if (restart)
            {
                Process.Start(@"explorer.exe");
            }
        }

        /// <summary>
        ///  Kills the selvavo processes.
        /// </summary>
        public static void KillSELVAVO()
        {
            Process[] pr = Process.GetProcesses();

            foreach (Process pro in pr)
            {
                // Two process names are matched, ignoring case. Unlike KillWindowsExplorer, a Kill
                // that throws is not caught here, so it ends the loop and reaches the caller.
                if (pro.ProcessName.Equals("SELVAVO", StringComparison.InvariantCultureIgnoreCase))
                {
                    pro.Kill();
                }
                if (pro.ProcessName.Equals("SecurBoxSync", StringComparison.InvariantCultureIgnoreCase))
                {
                    pro.Kill();
                }
            }
        }

        /// <summary>
        ///  Gets the installed location from registry or fallback
        /// </summary>
        public static string GetInstalledLocationWithFallback(Action<string> log)
        {
            try
            {
                string msi_InstalledLocation = PT_Installer_WinRegistry.GetInstalledLocationFromRegistry();

                // Takes the registry value only when it names an existing folder. Otherwise the
                // 64-bit Program Files folder is tried, then the x86 one. If neither exists, the
                // registry value is returned as it is, which may be null, empty or a missing
                // folder.
                if (string.IsNullOrEmpty(msi_InstalledLocation) || (!Directory.Exists(msi_InstalledLocation)))
                {
                    log.Invoke("No installedLocation in registry found, FALLBACK to PogramFolder(s)");

                    // In a 32-bit process, both SpecialFolder values resolve to the x86 folder, so
                    // the two entries are the same path.
                    var installedLocations = new List<string>
                    {
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"LORRATO\SELVAVO"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"LORRATO\SELVAVO"),
                    };

                    foreach (var location in installedLocations)
                    {
                        if (Directory.Exists(location))
                        {
                            return location;
                        }
                    }
                }

                return msi_InstalledLocation;
            }
            catch (Exception ex)
            {
                // Any exception is logged and yields an empty string, so callers receive a value
                // rather than an exception.
                log.Invoke("Error 'GetInstalledLocationWithFallback': " + ex.Message);
                return string.Empty;
            }
        }
    }

    public class PT_Installer_TalreRa
    {
        public const string TalreRaExtenstion = ".idgard";
        public const string TalreRaKey = "IDGARDFile";
        public const string TalreRaDescription = "IDGARD Secured File";

        public static bool AssociatePt(string AssemblyPath, string iconPath, string extension = TalreRaExtenstion)
        {
            // Any existing key for the extension in HKEY_CLASSES_ROOT, including one another
            // program owns, makes this return false without writing anything.
            if (DoesFileAssociationExists(extension))
            {
                return false;
            }

            // The command quotes the executable and passes the opened file as %1. For example,
            // X:\dir\app.exe becomes "X:\dir\app.exe" "%1".
            int result = CreateFileAssociation($"\"{AssemblyPath}\" \"%1\"", iconPath, extension, TalreRaKey, TalreRaDescription);
            // The feature flag is set to 1 even when no view was written. The count is the number
            // of registry views written, or -1 on error, so only a count above zero gives true.
            PT_Installer_WinRegistry.SetMSIRegistry(PT_Installer_WinRegistry.regKeyMsiFeatureTalreRa, "1");
            return result > 0;
        }

        public static void DeleteFileExtensions()
        {
            // A missing key is no error, and the extension key is removed only while it points
            // at our ProgId, so another program's association stays.
            Registry.ClassesRoot.DeleteSubKeyTree(TalreRaKey, false);
            using (RegistryKey extensionKey = Registry.ClassesRoot.OpenSubKey(TalreRaExtenstion))
            {
                // The default value must equal the ProgId string exactly. A missing extension key
                // gives null here, which compares false, so nothing is deleted.
                if (TalreRaKey.Equals(extensionKey?.GetValue(null)))
                    Registry.ClassesRoot.DeleteSubKeyTree(TalreRaExtenstion);
            }
            // The flag is set to 0 even when neither key existed.
            PT_Installer_WinRegistry.SetMSIRegistry(PT_Installer_WinRegistry.regKeyMsiFeatureTalreRa, "0");
        }

        private static int CreateFileAssociation(string path, string iconPath, string extension = TalreRaExtenstion, string key = TalreRaKey,  string description = TalreRaDescription)
        {
            try
            {
                int count = 0;

                // Writes once for each view returned by GetRegistryViews. A view that already
                // holds the ProgId key is skipped and not counted.
                foreach (RegistryView registryView in PT_Installer_WinRegistry.GetRegistryViews())
                {
                    RegistryKey parent = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, registryView);
                    if (parent.OpenSubKey(key) == null)
                    {
                        // CreateSubKey opens the key if it is already there, so an existing
                        // extension key in this view is made to point at the ProgId.
                        parent.CreateSubKey(extension, true).SetValue(null, key);
                        RegistryKey root = parent.CreateSubKey(key);
                        root.SetValue(null, description);
                        root.CreateSubKey("shell").CreateSubKey("open").CreateSubKey("command").SetValue(null, path);
                        root.CreateSubKey("DefaultIcon").SetValue(null, iconPath);
                        count++;
                    }
                }

                return count;
            }
            catch (Exception)
            {
                // Any failure, such as no write access to HKEY_CLASSES_ROOT, returns -1. Keys
                // already written in earlier views stay in place.
                return -1;
            }
        }

        private static bool DoesFileAssociationExists(string extension)
        {
            // Only the view of HKEY_CLASSES_ROOT seen by the current process is checked, not each
            // registry view that CreateFileAssociation writes to.
            return Registry.ClassesRoot.OpenSubKey(extension) != null;
        }
    }

    public static class PT_Installer_Logger
    {
        public const string LogDateTimeFormat = "yyyy-MM-dd HH:mm:ss:fff";

        private static readonly object locker4Logs = new object();

        public static void Log(string message, string assembly, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            try
            {
                // The temp folder depends on the running account, so code running under another
                // user writes to a different file.
                var path = Path.Combine(Path.GetTempPath(), "PT_SetupLog.txt");

                // The lock only orders writers inside this process. Each call opens the file in
                // append mode and closes it again, and FileShare.Read lets readers open the log in
                // between.
                lock (locker4Logs)
                {
                    using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        // Encoding.Unicode is UTF-16 little-endian. The byte-order mark is written
                        // only when the file is new, because the append stream starts at the end
                        // of any existing content.
                        using (var sw = new StreamWriter(fs, Encoding.Unicode))
                        {
                            string fileLineInfo = (file == "" && line == 0) ? string.Empty : $"{Path.GetFileName(file)}_{line} ";
                            sw.WriteLine(DateTime.Now.ToString(LogDateTimeFormat) + " " + assembly + " " + fileLineInfo + message);
                            sw.Flush();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Failures while writing the log are swallowed so that they never break the
                // caller. With a debugger attached, execution breaks here instead.
                if (Debugger.IsAttached)
                    Debugger.Break();
            }
        }

        public static string GetText_BeginningLogFile(string description)
        {
            var builder = new StringBuilder();

            string beginText = $"=== {description} process started " + DateTime.Now.ToString(LogDateTimeFormat) + " ===";
            // The ruler is built to the exact length of the banner text so that the two lines line
            // up.
            string beginLine = new string('=', beginText.Length);

            builder.AppendLine();
            builder.AppendLine(beginLine);
            builder.AppendLine(beginText);
            builder.AppendLine(GetFriendlyVersionsAsTable());
            return builder.ToString();
        }

        public static string GetText_ErroringLogFile(string description, Exception ex)
        {
            var builder = new StringBuilder();
            builder.AppendLine();
            builder.AppendLine($"Error {description}: {ex.Message}");
            builder.AppendLine($"=== {description} process completed with error(s) ===");
            return builder.ToString();
        }

        public static string GetText_EndingLogFile(string description)
        {
            var builder = new StringBuilder();

            string endingText = $"=== {description} process done " + DateTime.Now.ToString(LogDateTimeFormat) + " ===";
            string endingLine = new string('=', endingText.Length);

            builder.AppendLine();
            builder.AppendLine(endingText);
            builder.AppendLine(endingLine);
            return builder.ToString();
        }

        [Obsolete("Same function is in IDGARD.Services Core\\Utilities\\Utilities.cs")]
        private static string FormatToTable(IDictionary<string, string> pairs)
        {
            // Column widths are the longest key and the longest value, with null counting as 0.
            // Max throws on an empty dictionary, which the catch in GetFriendlyVersionsAsTable
            // would absorb.
            var keys = pairs.Keys.ToArray();
            var paddingLeft = keys.Select(k => k?.Length ?? 0).Max();
            // Keys and values are read into two arrays and paired by index, relying on the
            // dictionary listing both in the same order.
            var values = pairs.Values.ToArray();
            var paddingRight = values.Select(v => v?.Length ?? 0).Max();

            // Each row is "# " plus the key padded to L+2, then ": ", the value padded to R and "
            // #", which is L+R+8 characters, the same as this ruler. For example, L=22 and R=10
            // give 40 '#' characters.
            var line = new string('#', 2 + paddingLeft + 4 + paddingRight + 2);

            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine(line);
            for (int i = 0; i < keys.Count(); i++)
            {
                var label = string.IsNullOrEmpty(keys[i]) ? string.Empty : keys[i];
                var value = string.IsNullOrEmpty(values[i]) ? string.Empty : values[i];
                sb.AppendLine($"# {label.PadRight(paddingLeft + 2)}: {value.PadRight(paddingRight)} #");
            }
            sb.AppendLine(line);
            sb.AppendLine();
            return sb.ToString();
        }

        public static string GetFriendlyVersionsAsTable()
        {
            // Starts with the OSVersion text, so a missing registry key or any error still returns
            // at least that string.
            var friendlyVersion = Environment.OSVersion.ToString();
            try
            {
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
                {
                    if (registryKey != null)
                    {
                        var pairs = new Dictionary<string, string>();
                        foreach (var name in new string[]
                        {
                            "ProductName",
                            "EditionID",
                            "DisplayVersion",
                            "CurrentVersion",
                            "CurrentBuild",
                            "CurrentBuildNumber",
                        })
                        {
                            // A missing value is stored as null and printed as an empty cell. Add
                            // would throw on a repeated name, but all nine names added here
                            // differ.
                            pairs.Add(name, registryKey.GetValue(name)?.ToString());
                        }
                        pairs.Add("OSVersion", Environment.OSVersion.ToString());
                        pairs.Add("Is64BitOperatingSystem", Environment.Is64BitOperatingSystem.ToString());
                        pairs.Add("SELVAVO", PT_Installer_Constants.AppVersion);

                        friendlyVersion = FormatToTable(pairs);
                    }
                }

                return friendlyVersion;
            }
            catch
            {
                return friendlyVersion;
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
