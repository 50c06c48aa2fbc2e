using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace PT_Installer_Shared
{
    public static class PT_Installer_Helper
    {
        /// <summary>
        /// Kills every process named explorer, in any letter case. When asked, it then starts one
        /// new explorer.exe. A process that cannot be ended, or has already exited, is passed over,
        /// so the rest and the restart still happen.
        /// </summary>
        public static void KillWindowsExplorer(bool restart = false)
        {
            // Kill explorer process if exists
            foreach (var process in Process.GetProcesses())
            {
                if (process.ProcessName.Equals("EXPLORER", StringComparison.InvariantCultureIgnoreCase))
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Restart explorer
            if (restart)
            {
                Process.Start("explorer.exe");
            }
        }

        /// <summary>
        /// Ends both SELVAVO and SecurBoxSync processes, compared case-insensitively.
        /// </summary>
        public static void KillSELVAVO()
        {
            // Kill idgarsync process if exists
            foreach (var process in Process.GetProcesses())
            {
                if (process.ProcessName.Equals("SELVAVO", StringComparison.InvariantCultureIgnoreCase))
                {
                    process.Kill();
                }

                if (process.ProcessName.Equals("SecurBoxSync", StringComparison.InvariantCultureIgnoreCase))
                {
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// The informational version of the assembly (its AssemblyInformationalVersion, else its
        /// version number).
        /// </summary>
        public static string GetAssemblyInformationalVersion(Assembly assembly)
        {
            return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Get The Location from where app is installed!
        /// Fallback to default ProgramFiles(x86) if location not found
        /// </summary>
        /// <returns></returns>
        public static string GetInstalledLocationWithFallback(Action<string> log)
        {
            try
            {
                var selvaVoLocation = PT_Installer_WinRegistry.GetInstalledLocationFromRegistry();

                // The registry path is used only if it exists on disk. Otherwise the 64-bit
                // Program Files folder is tried first, then the x86 one.
                if (string.IsNullOrEmpty(selvaVoLocation) || !Directory.Exists(selvaVoLocation))
                {
                    // Fallback
                    log.Invoke("No installedLocation in registry found, FALLBACK to PogramFolder(s)");

                    var programFiles = new List<string>
                    {
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"LORRATO\SELVAVO"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"LORRATO\SELVAVO")
                    };

                    foreach (var location in programFiles)
                    {
                        if (!Directory.Exists(location))
                            continue;

                        return location;
                    }
                }

                // If no fallback folder exists, this returns the registry value unchanged. That
                // value may be null or empty.
                return selvaVoLocation;
            }
            catch (Exception ex)
            {
                log.Invoke($"Error 'GetInstalledLocationWithFallback': {ex.Message}");
                // On any exception the result is an empty string, never null.
                return string.Empty;
            }
        }
    }
}
