/*
 * Provides helpers for the post-installation step: the registry hive used for lookups, moving a
 * Config.ini left in the temp folder into the install's DataFile folder, tagged logging, and
 * ordered upgrade steps. PerformVersionSpecificTask compares the shared InstalledVersion with
 * fixed thresholds and calls into DBOperation, the shell overlay helpers and IniFile. Its order
 * matters, because later checks run only if earlier steps did not throw.
 */
using Microsoft.Win32;
using System;
using System.Dynamic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PT_Installer_Shared;

namespace AfterInstalltionProcess.Core
{
    public class Utilities
    {
        /// <summary>
        /// Every registry read that goes through GetKey, including the MSI key lookups, hits
        /// HKEY_CURRENT_USER.
        /// </summary>
        public static RegistryKey GetKey()
        {
            return Registry.CurrentUser;
        }

        /// <summary>
        /// Moves Config.ini from the temp folder into DataFile under the registered install
        /// location, overwriting any file already there. When the location is null or no temp file
        /// exists, nothing happens.
        /// </summary>
        public static void CopyIniFileFromTemp()
        {
            var installedLocation = PT_Installer_WinRegistry.GetInstalledLocationFromRegistry();
            if (installedLocation != null)
            {
                var dataFilePath = Path.Combine(installedLocation, "DataFile");
                if (File.Exists(Path.Combine(Path.GetTempPath(), "Config.ini")))
                {
                    File.Copy(Path.Combine(Path.GetTempPath(), "Config.ini"), Path.Combine(dataFilePath, "Config.ini"), true);
                    // The temp copy is deleted only after File.Copy succeeded. A failed copy
                    // throws to the caller and leaves the temp file in place.
                    File.Delete(Path.Combine(Path.GetTempPath(), "Config.ini"));
                }
            }
        }

        /// <summary>
        /// Writes to the shared setup log under the PostInstallation tag, with the caller's file
        /// and line filled in by the compiler. When asked, it first echoes the text to the console.
        /// </summary>
        public static void Log(string message, bool logAlsoToConsole = false, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            if (logAlsoToConsole) Console.WriteLine(message);

            PT_Installer_Logger.Log(message, "PostInstallation", file, line);
        }

        /// <summary>
        /// Runs each upgrade step whose version threshold is above the previously installed
        /// version. An older install can trigger several steps in order. Any exception ends the
        /// remaining steps and is logged.
        /// </summary>
        public static async Task PerformVersionSpecificTask(string installedLocation)
        {
            try
            {
                Log("Perform version specific task");
                // With 5.2.140 installed all four steps run. With 5.2.145 only the 5.2.146 and
                // 5.2.148 steps run.
                var installedVersion = new Version(PT_Installer_Constants.InstalledVersion);
                var lastVersion = new Version("5.2.138");
                if (installedVersion.CompareTo(lastVersion) < 0)
                {
                    Log("Update Icon Overlay");
                    // The overlay is unregistered and then registered again from
                    // installedLocation, with both helpers reporting through Log.
                    await PT_Installer_ShellOverlays.UnRegisterIconOverlay(installedLocation, message => Log(message));
                    await PT_Installer_ShellOverlays.RegisterIconOverlay(installedLocation, message => Log(message));
                }

                lastVersion = new Version("5.2.141");
                if (installedVersion.CompareTo(lastVersion) < 0)
                {
                    Log("Going to apply for DB patch...");
                    await DBOperation.ApplyDBPatches();
                    Log("DB patch completed...");

                    Log("Updating box info...");
                    await DBOperation.UpdateBoxInfo();
                    Log("Updating box info task completed...");
                }

                lastVersion = new Version("5.2.146");
                if (installedVersion.CompareTo(lastVersion) < 0)
                {
                    using var productKey = GetKey().OpenSubKey(PT_Installer_WinRegistry.MSIRegistryPath);
                    // A missing registry key or InstallLocation value throws here. The outer catch
                    // logs it and the 5.2.148 step is skipped.
                    var filePath = Path.Combine(productKey.GetValue("InstallLocation").ToString(), "DataFile\\Config.ini");
                    var iniFile = new IniFile(filePath);
                    // A missing or empty value counts as false; an unreadable one makes
                    // Convert.ToBoolean throw, which ends all later steps.
                    var ssoValue = iniFile.ReadValue("IDGARDGENERALSETTINGS", "SSO");
                    var sso = !string.IsNullOrEmpty(ssoValue) && Convert.ToBoolean(ssoValue);
                    // Both branches write the same keys: SAML becomes "false", SAMLUrl is cleared,
                    // and SSOEnabled copies SSO as "True" or "False".
                    if (sso)
                    {
                        iniFile.WriteValue("IDGARDGENERALSETTINGS", "SSOEnabled", sso.ToString());
                        iniFile.WriteValue("IDGARDGENERALSETTINGS", "SAML", "false");
                        iniFile.WriteValue("IDGARDGENERALSETTINGS", "SAMLUrl", "");
                    }
                    else
                    {
                        iniFile.WriteValue("IDGARDGENERALSETTINGS", "SSOEnabled", sso.ToString());
                        iniFile.WriteValue("IDGARDGENERALSETTINGS", "SAML", "false");
                        iniFile.WriteValue("IDGARDGENERALSETTINGS", "SAMLUrl", "");
                    }
                }

                lastVersion = new Version("5.2.148");
                if (installedVersion.CompareTo(lastVersion) < 0)
                {
                    Log("Going to apply for DB patch...");
                    await DBOperation.ApplyDBPatches();
                    Log("DB patch completed...");
                }

                Log("Perform version specific task completed...");

            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }
    }
}
