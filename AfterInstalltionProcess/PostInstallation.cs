/*
 * Runs post-install steps for the desktop client: it registers a file association and an optional
 * shell icon overlay, reads install-time settings, seeds per-user data files, writes preferences
 * into the SQLite database and migrates backed-up data from an earlier install. Settings move
 * through static fields on PT_Installer_Constants: ReadMSIRegistryValue fills them, and
 * SaveUserPreference turns them into SQL and INI values. The backup folder from GetBackupPath is
 * shared state. ApplyPatch patches the databases in it and CopyDbFileFromTemp copies them out,
 * while SaveUserPreference may delete the folder. Those two therefore need to run before
 * SaveUserPreference. Main itself only runs the two registration steps, each through
 * DoWrappedMethod.
 */
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using PT_Installer_Shared;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;
using Utilities = AfterInstalltionProcess.Core.Utilities;
using DBOperation = AfterInstalltionProcess.Core.DBOperation;

namespace AfterInstalltionProcess
{
    /// <summary>
    /// Static holder for every post-install step; it keeps no instance state, only the ConfigPath
    /// field below.
    /// </summary>
    public class PostInstallation
    {
        #region Declaration

        /// <summary>
        /// INI path for a silent install. Only the silent branch of ReadMSIRegistryValue sets it;
        /// otherwise it stays empty. The proxy section of SaveUserPreference reopens this file, and
        /// the EnableProxy flag that gates that section is also only set in that same branch.
        /// </summary>
        static string ConfigPath = string.Empty;

        #endregion

        /// <summary>
        /// Main function of the application
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static int Main(string[] args)
        {
            // Exit code 0 is returned once both steps have been attempted, because DoWrappedMethod
            // catches their failures. The catch here, returning -1, is reached only if the console
            // or logging calls themselves throw.
            try
            {
                PT_Installer_Logger.Show_DoNotCloseWindow_ToConsole();
                Utilities.Log(PT_Installer_Logger.GetText_BeginningLogFile(nameof(PostInstallation)));

                // Registration runs first; an error in it is logged inside DoWrappedMethod and
                // does not stop the overlay step below.
                DoWrappedMethod(RegisterTalreRa, logAlsoToConsole: true);

                DoWrappedMethod(RegisterOverLay, logAlsoToConsole: true);

                return 0;
            }
            catch (Exception ex)
            {
                Utilities.Log(PT_Installer_Logger.GetText_ErroringLogFile(nameof(PostInstallation), ex));
                return -1;
            }
            finally
            {
                // The end marker is written on both the success and the error path, so every log
                // run is closed.
                Utilities.Log(PT_Installer_Logger.GetText_EndingLogFile(nameof(PostInstallation)));
            }
        }

        /// <summary>
        /// Will wrap a method such that only the name of the method is necessary to be provided, along with whether or not to also log to the console. All other logging is handled automatically. 
        /// <para>Usage: DoWrappedMethod(RegisterTalreRa)</para>
        /// </summary>
        /// <param name="method">the method to do</param>
        /// <param name="logAlsoToConsole">whether to log to console as well</param>
        private static void DoWrappedMethod(Action method, bool logAlsoToConsole = false)
        {
            // For a method group such as RegisterOverLay, Method.Name yields that method's name,
            // so log lines name the step without the caller passing a string.
            var methodName = method.Method.Name;

            try
            {
                Utilities.Log("Start of '" + methodName + "'", logAlsoToConsole);

                if (logAlsoToConsole)
                {
                    // A blank console line separates each step's console output from the start
                    // message.
                    Console.WriteLine();
                }

                // The action runs on a thread-pool thread, and Wait blocks until it ends, so steps
                // still run one after another. A failure resurfaces from Wait wrapped in an
                // AggregateException, so ex.Message below is that wrapper's message.
                Task.Run(() =>
                {
                    method();
                    return;
                }).Wait();

                Utilities.Log("Successfully done of '" + methodName + "'", logAlsoToConsole);
            }
            catch (Exception ex)
            {
                // Every exception is absorbed here, written to console and log, and never rethrown
                // to Main.
                Console.WriteLine(ex.Message);
                Utilities.Log("Error during '" + methodName + "': " + ex.Message, logAlsoToConsole);
            }
        }

        /// <summary>
        /// register iDGARD Viewer to '.idgard' file association
        /// </summary>
        internal static void RegisterTalreRa()
        {
            // local logging method
            void localLogger(string msg) { Utilities.Log(msg); }

            // The local function adapts Utilities.Log to the single-string callback the helper
            // takes. The helper uses it to report how the install folder was found.
            var installedLocation = PT_Installer_Helper.GetInstalledLocationWithFallback(localLogger);

            // The executable and icon are both expected directly in the install folder; their
            // combined paths are passed with the extension constant to create the association.
            PT_Installer_TalreRa.AssociatePt(Path.Combine(installedLocation, "TalreRa.exe"),
                Path.Combine(installedLocation, "AppIcon.ico"), PT_Installer_TalreRa.TalreRaExtenstion);
        }

        /// <summary>
        /// Register icon overlay dll
        /// </summary>
        internal static void RegisterOverLay()
        {
            // Same single-string adapter as in RegisterTalreRa, passed to both the location lookup
            // and the overlay registration.
            void localLogger(string msg) { Utilities.Log(msg); }

            Utilities.Log("Install Icon overlay : " + PT_Installer_Constants.InstallIconOverlay);
            // When the flag is false, nothing is registered and the shell is left running.
            if (PT_Installer_Constants.InstallIconOverlay)
            {
                // Both calls are waited synchronously, so the shell processes are only stopped
                // after registration has finished.
                PT_Installer_ShellOverlays.RegisterIconOverlay(
                    PT_Installer_Helper.GetInstalledLocationWithFallback(localLogger), localLogger).Wait();

                RestartWindowsExplorer().Wait();
            }
        }

        /// <summary>
        /// check 102 is uninstalled or not
        /// </summary>
        private static void CheckOldPro102found()
        {
            // This check only writes log lines and returns nothing. Any registry error is
            // swallowed by the empty catch.
            try
            {
                Utilities.Log("Check 102 uninstalled or not");
                RegistryKey registerkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\IDGARD");
                if (registerkey != null)
                {
                    // A missing Version value produces no log line at all; the key is still closed
                    // below.
                    if (registerkey.GetValue("Version") != null)
                    {
                        // Exact, case-sensitive string match against one fixed version; any other
                        // value is reported as not found.
                        if (registerkey.GetValue("Version").ToString().Equals("5.2.0.102"))
                        {
                            Utilities.Log("5.2.0.102 found on this system. At this time this is not valid");
                        }
                        else
                        {
                            Utilities.Log("5.2.0.102 not found on this system");
                        }
                    }
                    registerkey.Close();
                }
                Utilities.Log("Check 102 uninstalled or not process completed");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Read msi custom registry values (or the silent installation config file) into the installer settings
        /// </summary>
        public static void ReadMSIRegistryValue()
        {
            // Two sources feed the same static settings. The registry values from the MSI are used
            // when ConfigPath is empty, "default" or names a folder with no INI file. Otherwise
            // the INI file from a silent install is used. Any exception aborts the rest and is
            // only logged, so settings not yet reached keep their prior values.
            try
            {
                Utilities.Log("Read value from installer property");

                // A null key, because the path is missing, skips everything silently with no log
                // line.
                RegistryKey registerkey = Utilities.GetKey().OpenSubKey(PT_Installer_WinRegistry.MSIRegistryPath);

                if (registerkey != null)
                {
                    Utilities.Log("Product registry: " + registerkey.ToString());

                    // ToString on a missing value throws; the outer catch then logs it and nothing
                    // else is read.
                    string configPath = registerkey.GetValue("ConfigPath").ToString();

                    var iniFile = string.Empty;

                    // The INI path is built only for a real folder value. For example, "C:\cfg"
                    // becomes "C:\cfg\idgardconfig.ini".
                    if (!string.IsNullOrEmpty(configPath) && !configPath.Equals("default", StringComparison.OrdinalIgnoreCase))
                    {
                        iniFile = configPath + "\\idgardconfig.ini";
                    }

                    // The registry branch covers three cases: empty, the "default" marker
                    // (case-insensitive), or a named folder whose INI file does not exist.
                    if (string.IsNullOrEmpty(configPath) || configPath.Equals("default", StringComparison.OrdinalIgnoreCase) || (!string.IsNullOrEmpty(iniFile) && !File.Exists(iniFile)))
                    {
                        PT_Installer_Constants.SelvaVoLocation = registerkey.GetValue("iDGARDPath").ToString();

                        // Strips trailing backslashes, for example "D:\Data\" becomes "D:\Data".
                        // An empty value makes Substring get index -1, which throws into the outer
                        // catch.
                        if (PT_Installer_Constants.SelvaVoLocation.Substring(PT_Installer_Constants.SelvaVoLocation.Length - 1, 1).Equals("\\"))
                        {
                            PT_Installer_Constants.SelvaVoLocation = PT_Installer_Constants.SelvaVoLocation.TrimEnd(new char[] { '\\' });
                        }
                        Utilities.Log("iDGARD mapped location : " + PT_Installer_Constants.SelvaVoLocation);

                        // Any non-empty text counts as true, so even "0" turns MultiUser on. Only
                        // an empty value turns it off.
                        string strRegValue = registerkey.GetValue("MultiUser").ToString();
                        if (string.IsNullOrEmpty(strRegValue))
                        {
                            PT_Installer_Constants.MultiUser = false;
                        }
                        else
                        {
                            PT_Installer_Constants.MultiUser = true;
                        }

                        Utilities.Log("Multi user: " + PT_Installer_Constants.MultiUser.ToString());

                        strRegValue = registerkey.GetValue("SSOenable").ToString();
                        if (string.IsNullOrEmpty(strRegValue))
                        {
                            PT_Installer_Constants.SSOEnabled = false;
                        }
                        else
                        {
                            PT_Installer_Constants.SSOEnabled = true;
                        }

                        Utilities.Log("SSO enabled: " + PT_Installer_Constants.SSOEnabled.ToString());

                        strRegValue = registerkey.GetValue("SSOType").ToString();
                        // The SSO type is read only when SSO is enabled. "sso" sets SSO and "saml"
                        // sets SAML, case-insensitively. Any other text leaves both flags as they
                        // were, since neither is reset to false here.
                        if (PT_Installer_Constants.SSOEnabled && !string.IsNullOrEmpty(strRegValue))
                        {
                            if (strRegValue.Equals("sso", StringComparison.OrdinalIgnoreCase))
                            {
                                PT_Installer_Constants.SSO = true;
                            }
                            else if (strRegValue.Equals("saml", StringComparison.OrdinalIgnoreCase))
                            {
                                PT_Installer_Constants.SAML = true;
                            }
                            Utilities.Log("SSO enabled: " + PT_Installer_Constants.SSO.ToString());
                            Utilities.Log("SAML enabled: " + PT_Installer_Constants.SAML.ToString());
                        }

                        strRegValue = registerkey.GetValue("SSOUrl").ToString();
                        // An empty URL clears both URLs. Otherwise the URL goes to SSOUrl when SSO
                        // is set, else to SAMLUrl when SAML is set, so SSO wins if both flags are
                        // true. With neither flag set, the URL is dropped.
                        if (string.IsNullOrEmpty(strRegValue))
                        {
                            PT_Installer_Constants.SSOUrl = string.Empty;
                            PT_Installer_Constants.SAMLUrl = string.Empty;
                        }
                        else if (PT_Installer_Constants.SSOEnabled && PT_Installer_Constants.SSO)
                        {
                            PT_Installer_Constants.SSOUrl = strRegValue;
                        }
                        else if (PT_Installer_Constants.SSOEnabled && PT_Installer_Constants.SAML)
                        {
                            PT_Installer_Constants.SAMLUrl = strRegValue;
                        }

                        Utilities.Log("SSO URL: " + PT_Installer_Constants.SSOUrl);
                    }
                    else
                    {
                        Utilities.Log("Silent installation : true");
                        // The file is checked again at this point, and ConfigPath is recorded only
                        // when it exists.
                        if (File.Exists(configPath + "\\idgardconfig.ini"))
                        {
                            ConfigPath = configPath + "\\idgardconfig.ini";
                            Utilities.Log("ConfigPath: " + ConfigPath);

                            IniFile ini = new IniFile(configPath + "\\idgardconfig.ini");
                            PT_Installer_Constants.SelvaVoLocation = ini.ReadValue("IDGARDGENERALSETTINGS", "DataDirectory");
                            if (string.IsNullOrEmpty(PT_Installer_Constants.SelvaVoLocation))
                            {
                                // An empty DataDirectory falls back to a fixed folder under the
                                // user's profile.
                                PT_Installer_Constants.SelvaVoLocation = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\IDGARD";
                            }

                            // Convert.ToBoolean accepts "True" or "False" in any case and turns a
                            // null string into false. Empty or other text throws FormatException
                            // into the outer catch, which skips every setting after the failing
                            // one.
                            PT_Installer_Constants.MultiUser = Convert.ToBoolean(ini.ReadValue("IDGARDGENERALSETTINGS", "MultipleUser"));
                            PT_Installer_Constants.SSOEnabled = Convert.ToBoolean(ini.ReadValue("IDGARDGENERALSETTINGS", "SSOEnabled"));
                            PT_Installer_Constants.SSO = Convert.ToBoolean(ini.ReadValue("IDGARDGENERALSETTINGS", "SSO"));
                            PT_Installer_Constants.SAML = Convert.ToBoolean(ini.ReadValue("IDGARDGENERALSETTINGS", "SAML"));
                            PT_Installer_Constants.SSOUrl = ini.ReadValue("IDGARDGENERALSETTINGS", "SSOProxyHost");
                            PT_Installer_Constants.SAMLUrl = ini.ReadValue("IDGARDGENERALSETTINGS", "SAMLUrl");

                            Utilities.Log("iDGARD mapped location : " + PT_Installer_Constants.SelvaVoLocation);
                            Utilities.Log("Multi user: " + PT_Installer_Constants.MultiUser.ToString());
                            Utilities.Log("SSO Setting enabled: " + PT_Installer_Constants.SSOEnabled.ToString());
                            Utilities.Log("SSO enabled: " + PT_Installer_Constants.SSO.ToString());
                            Utilities.Log("SAML enabled: " + PT_Installer_Constants.SAML.ToString());
                            Utilities.Log("SSO URL: " + PT_Installer_Constants.SSOUrl);
                            Utilities.Log("SAML URL: " + PT_Installer_Constants.SAMLUrl);

                            try
                            {
                                // Wrapped separately, so a bad CheckCertificate value only logs
                                // and keeps the previous flag; the proxy setting after it is still
                                // read.
                                PT_Installer_Constants.CheckCertificate = Convert.ToBoolean(ini.ReadValue("IDGARDGENERALSETTINGS", "CheckCertificate"));
                            }
                            catch (Exception ex)
                            {
                                Utilities.Log(ex.Message);
                            }

                            Utilities.Log("Check certificate: " + PT_Installer_Constants.CheckCertificate.ToString());

                            // An empty or missing EnableProxy leaves the flag unchanged instead of
                            // throwing in Convert.ToBoolean.
                            if (!string.IsNullOrEmpty(ini.ReadValue("IDGARDPROXYSETTINGS", "EnableProxy")))
                            {
                                PT_Installer_Constants.EnableProxy = Convert.ToBoolean(ini.ReadValue("IDGARDPROXYSETTINGS", "EnableProxy"));
                            }
                            Utilities.Log("Enable Proxy: " + PT_Installer_Constants.EnableProxy.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utilities.Log(ex.Message);
            }
        }

        /// <summary>
        /// Copy Database file from install folder to user folder
        /// </summary>
        /// <returns></returns>
        public static async Task CopyDBFile()
        {
            Utilities.Log("User data folder is : " + PT_Installer_StorageLocation.GetDataFilePath());

            // The check and the copy run on a thread-pool thread. A failing File.Copy, for example
            // because the source is missing, faults the task, and await rethrows the exception to
            // the caller.
            await Task.Run(() =>
            {
                string targetFile = Path.Combine(PT_Installer_StorageLocation.GetDataFilePath(), "Idgard.sqlite");
                // Copies only when the user has no database yet, so an existing user database is
                // never overwritten.
                if (!File.Exists(targetFile))
                {
                    // The seed database lives in the DataFile subfolder of the install location.
                    var databaseSourceFile = Path.Combine(PT_Installer_Helper.GetInstalledLocationWithFallback(
                        msg => Utilities.Log(msg)), "DataFile", "Idgard.sqlite");

                    File.Copy(databaseSourceFile, targetFile);

                    Utilities.Log("Database was copied from install-folder to user-folder");
                }
            });

            Utilities.Log("CopyDBFile process done");
        }

        /// <summary>
        /// Copy config.ini file to user folder
        /// </summary>
        /// <returns></returns>
        public static async Task CopyIniFile()
        {
            Utilities.Log("User data folder is : " + PT_Installer_StorageLocation.GetDataFilePath());

            // Same pattern as CopyDBFile: the copy is skipped when the target exists, and failures
            // propagate through await.
            await Task.Run(() =>
            {
                string targetFile = Path.Combine(PT_Installer_StorageLocation.GetDataFilePath(), "Config.ini");
                if (!File.Exists(targetFile))
                {
                    var configIniSourceFile = Path.Combine(PT_Installer_Helper.GetInstalledLocationWithFallback(
                        msg => Utilities.Log(msg)), "DataFile", "Config.ini");

                    File.Copy(configIniSourceFile, targetFile);

                    Utilities.Log("INI-file was copied from install-folder to user-folder");
                }
            });

            Utilities.Log("CopyIniFile process done");
        }

        /// <summary>
        /// Escapes a value for use inside a single-quoted SQL string literal
        /// </summary>
        private static string EscapeSql(string value)
        {
            // Doubles each single quote so the text fits inside a '...' SQL literal; for example
            // it's becomes it''s. Null stays null, and concatenating null adds nothing to the
            // statement.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Save user selected preferences in database
        /// </summary>
        /// <returns></returns>
        public static async Task SaveUserPreference()
        {
            // Runs three awaited stages in order. The first writes App_Settings, possibly after
            // resetting the user data folder. The second deletes the backup or writes the INI
            // copy. The third stores proxy settings. A fault in one stage stops the later ones.
            string updateAppSettings = string.Empty;

            // Booleans are written with bool.ToString, so the columns receive 'True' or 'False'.
            // The statement has no WHERE clause, so every App_Settings row is updated. Only the
            // three text values go through EscapeSql.
            updateAppSettings = "update App_Settings set enablessologin = '" +
                PT_Installer_Constants.SSOEnabled.ToString() + "', singlesignon = '" +
                PT_Installer_Constants.SSO.ToString() + "', samlenable = '" +
                PT_Installer_Constants.SAML.ToString() + "', multiple_account = '" +
                PT_Installer_Constants.MultiUser.ToString() + "', sso_proxy = '" +
                EscapeSql(PT_Installer_Constants.SSOUrl.ToString()) + "', samlloginurl = '" +
                EscapeSql(PT_Installer_Constants.SAMLUrl.ToString()) + "' ,data_directory = '" +
                EscapeSql(PT_Installer_Constants.SelvaVoLocation) + "' ,check_certificate = '" +
                PT_Installer_Constants.CheckCertificate.ToString() + "'";

            Utilities.Log(updateAppSettings);

            var userName = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            userName = Path.GetFileName(userName);

            // The presence of this backed-up database decides between the update path and the
            // fresh-install path in all three stages below.
            var backupPath = Path.Combine(PT_Installer_StorageLocation.GetBackupPath(), userName,
                PT_Installer_StorageLocation.AssemblyGuidOfDatabaseService, "DataFile", "Idgard.sqlite");

            await Task.Run(() =>
            {
                if (File.Exists(backupPath))
                {
                    Utilities.Log("It is an update process from older version");
                    IniFile ini = new IniFile(Path.Combine(PT_Installer_StorageLocation.GetBackupPath(), "Config.ini"));
                    string data_dir_old = ini.ReadValue("IDGARDGENERALSETTINGS", "DataDirectory");

                    Utilities.Log("Config Data dir : " + data_dir_old);
                    Utilities.Log("iDGARD sync location : " + PT_Installer_Constants.SelvaVoLocation);

                    // The data folder is rebuilt only when the backed-up DataDirectory differs
                    // from the new location, ignoring case. When they match, App_Settings is not
                    // updated on the update path.
                    if (!data_dir_old.Equals(PT_Installer_Constants.SelvaVoLocation, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // The delete error is swallowed, so the copies below run even if the
                            // folder is still partly there. CopyDBFile and CopyIniFile only copy
                            // missing files.
                            Directory.Delete(PT_Installer_StorageLocation.GetDataFilePath(), true);
                        }
                        catch
                        {
                        }

                        // Wait blocks this pool thread until each copy finishes, so the database
                        // exists before the update runs.
                        CopyDBFile().Wait();
                        CopyIniFile().Wait();

                        DBOperation.SetUserPreferences(updateAppSettings);
                    }
                }
                else
                {
                    // Fresh install: the preferences go straight into the user's existing
                    // database.
                    DBOperation.SetUserPreferences(updateAppSettings);
                }
            });

            await Task.Run(() =>
            {
                // On the update path the whole backup folder is removed, ignoring errors. Anything
                // that reads the backup, such as ApplyPatch or CopyDbFileFromTemp, has to run
                // before this stage.
                if (File.Exists(backupPath))
                {
                    try
                    {
                        Directory.Delete(PT_Installer_StorageLocation.GetBackupPath(), true);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    Utilities.Log("Save app property to INI file for icon overlay");

                    // Only on a fresh install are the preferences also written to an INI file in
                    // the install folder, as text from bool.ToString.
                    DBOperation.SavePreferencesToINIFile(PT_Installer_Helper.GetInstalledLocationWithFallback(
                        msg => Utilities.Log(msg)), PT_Installer_Constants.SelvaVoLocation,
                        PT_Installer_Constants.SSOEnabled.ToString(), PT_Installer_Constants.SSO.ToString(),
                        PT_Installer_Constants.SAML.ToString(), PT_Installer_Constants.SSOUrl,
                        PT_Installer_Constants.SAMLUrl, PT_Installer_Constants.MultiUser.ToString(),
                        PT_Installer_Constants.CheckCertificate.ToString());

                    Utilities.Log("INI file written successfully");
                }
            });

            await Task.Run(() =>
            {
                #region If Proxy Setting is enabled

                // EnableProxy is only set true from a silent-install INI, which is also the only
                // case where ConfigPath is set, so this reads that same file.
                if (PT_Installer_Constants.EnableProxy)
                {
                    IniFile ini = new IniFile(ConfigPath);
                    string strProxyServer = ini.ReadValue("IDGARDPROXYSETTINGS", "ProxyServer");
                    string strProxyPort = ini.ReadValue("IDGARDPROXYSETTINGS", "ProxyPort");
                    string strProxyPasswordRequired = ini.ReadValue("IDGARDPROXYSETTINGS", "PasswordRequired");
                    string strProxyUserName = ini.ReadValue("IDGARDPROXYSETTINGS", "Username");
                    string strProxyPassword = ini.ReadValue("IDGARDPROXYSETTINGS", "Password");
                    string strProxyEnable = "1";
                    // The proxy is marked attached ("1") only when both server and port are
                    // non-empty; otherwise "0" is stored with whatever values were read.
                    if (string.IsNullOrEmpty(strProxyServer) || string.IsNullOrEmpty(strProxyPort))
                    {
                        strProxyEnable = "0";
                    }
                    // The INSERT OR IGNORE first creates row id 1 with defaults when it is
                    // missing, so the UPDATE that follows, which has no WHERE clause, always has a
                    // row to change. PasswordRequired becomes 1 only for non-empty text that
                    // Convert.ToBoolean reads as true. Other non-boolean text throws. no_proxy is
                    // written as 0.
                    updateAppSettings = "Insert or Ignore INTO \"Proxy_Settings\" (\"id\", \"proxy_address\", \"proxy_port\", \"is_proxy_attached\", \"is_proxy_password_required\" , \"proxy_username\", \"proxy_password\", \"no_proxy\", \"created\", \"updated\" ) values(1,null,null,0,0,null,null,1,'"
                        + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'); update Proxy_Settings set is_proxy_attached = '" + strProxyEnable + "',proxy_address = '" + EscapeSql(strProxyServer) + "', proxy_port = '"
                        + EscapeSql(strProxyPort) + "' ,is_proxy_password_required = '" + Convert.ToInt32(!string.IsNullOrEmpty(strProxyPasswordRequired) && Convert.ToBoolean(strProxyPasswordRequired)).ToString() + "',proxy_username = '" + EscapeSql(strProxyUserName) + "',proxy_password = '" + EscapeSql(strProxyPassword) + "',no_proxy = '"
                        + Convert.ToInt32(false).ToString() + "' ";
                    DBOperation.SetUserPreferences(updateAppSettings);
                    Utilities.Log("Proxy setting written in database");

                    // The same proxy values are mirrored into the Config.ini under the install
                    // folder's DataFile, including the password as read.
                    string src = Path.Combine(PT_Installer_Helper.GetInstalledLocationWithFallback(msg => Utilities.Log(msg)), "DataFile", "Config.ini");
                    Utilities.Log("Program Files config path : " + src);
                    IniFile proxyIni = new IniFile(src);
                    proxyIni.WriteValue("IDGARDPROXYSETTINGS", "EnableProxy", PT_Installer_Constants.EnableProxy.ToString());
                    proxyIni.WriteValue("IDGARDPROXYSETTINGS", "ProxyServer", strProxyServer);
                    proxyIni.WriteValue("IDGARDPROXYSETTINGS", "ProxyPort", strProxyPort);
                    proxyIni.WriteValue("IDGARDPROXYSETTINGS", "PasswordRequired", strProxyPasswordRequired);
                    proxyIni.WriteValue("IDGARDPROXYSETTINGS", "Username", strProxyUserName);
                    proxyIni.WriteValue("IDGARDPROXYSETTINGS", "Password", strProxyPassword);
                }

                #endregion
            });
        }

        /// <summary>
        /// Check is there an old version is found. 
        /// </summary>
        /// <returns></returns>
        private static bool CheckKeyInstallValue()
        {
            // Returns true as soon as the Version value exists under the fixed HKCU key. Before
            // that it records the version and copies the INI from the temp folder. A missing key
            // or value, or any exception, returns false. The "completed" log line appears only on
            // the false path.
            try
            {
                Utilities.Log("Check for old version installed process started");
                RegistryKey registerkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\IDGARD");
                if (registerkey != null)
                {
                    Utilities.Log("Key is : " + registerkey.ToString());

                    if (registerkey.GetValue("Version") != null)
                    {
                        PT_Installer_Constants.InstalledVersion = registerkey.GetValue("Version").ToString();
                        Utilities.Log("Installed version : " + PT_Installer_Constants.InstalledVersion);

                        Utilities.CopyIniFileFromTemp();

                        return true;
                    }
                }

                Utilities.Log("Check for old version installed process completed");
                return false;
            }
            catch (Exception ex)
            {
                Utilities.Log(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Main method to apply database patch based on database version
        /// </summary>
        /// <returns></returns>
        public static async Task ApplyPatch()
        {
            try
            {
                Utilities.Log("Older version is found so need to patch old database");
                Utilities.Log("Process strated for it");
                // Each key is the first version that no longer needs the patches below its value.
                // Entries sharing a value need the same starting patch. The last value, 15, is the
                // highest patch number applied.
                Dictionary<string, int> lstVersionPath = new Dictionary<string, int>();

                lstVersionPath.Add("5.2.0.40", 0);
                lstVersionPath.Add("5.2.0.41", 1);
                lstVersionPath.Add("5.2.0.42", 2);
                lstVersionPath.Add("5.2.0.43", 3);
                lstVersionPath.Add("5.2.0.44", 4);
                lstVersionPath.Add("5.2.0.45", 4);
                lstVersionPath.Add("5.2.0.46", 4);
                lstVersionPath.Add("5.2.0.47", 5);
                lstVersionPath.Add("5.2.0.48", 5);
                lstVersionPath.Add("5.2.0.49", 5);
                lstVersionPath.Add("5.2.0.50", 6);
                lstVersionPath.Add("5.2.0.51", 7);
                lstVersionPath.Add("5.2.0.52", 8);
                lstVersionPath.Add("5.2.0.53", 8);
                lstVersionPath.Add("5.2.0.54", 9);
                lstVersionPath.Add("5.2.0.55", 9);
                lstVersionPath.Add("5.2.0.56", 10);
                lstVersionPath.Add("5.2.0.57", 11);
                lstVersionPath.Add("5.2.0.59", 12);
                lstVersionPath.Add("5.2.0.60", 13);
                lstVersionPath.Add("5.2.0.68", 14);
                lstVersionPath.Add("5.2.0.118", 15);

                RegistryKey registerkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(PT_Installer_WinRegistry.MSIRegistryPath);
                // Without an OldVersion value under the MSI key, no patch runs, and only the final
                // completion line is logged.
                if (registerkey != null && registerkey.GetValue("OldVersion") != null)
                {
                    Utilities.Log("Current user key : " + registerkey.ToString());

                    string oldVersion = registerkey.GetValue("OldVersion").ToString();
                    Utilities.Log("Old version is : " + oldVersion);

                    int versionPath = -1;
                    foreach (string version in lstVersionPath.Keys)
                    {
                        if (new Version(oldVersion) < new Version(version))
                        {
                            versionPath = lstVersionPath[version];
                            break;
                        }
                    }

                    if (versionPath == -1)
                    {
                        Utilities.Log("No database patch required");
                        return;
                    }
                    else
                    {
                        Utilities.Log("In temp directory user wise patch process started from here");
                    }

                    await Task.Run(() =>
                    {
                        // The patch number is the outer loop, so each patch is applied to every
                        // user's database before the next patch starts. This keeps patches in
                        // ascending order per database.
                        for (int i = versionPath; i <= lstVersionPath.Last().Value; i++)
                        {
                            try
                            {
                                var backupPath = PT_Installer_StorageLocation.GetBackupPath();

                                Utilities.Log("IDGARDBACKUP path is: " + backupPath);
                                Utilities.Log("User vise database patch process started");

                                // Each subfolder of the backup folder is treated as one user, and
                                // the database is looked up at a fixed relative path inside it.
                                foreach (var eachDirectory in Directory.GetDirectories(backupPath))
                                {
                                    var pathOfdb = eachDirectory + @"\{3C2CD56B-4E34-4219-B967-773BC956C93C}\DataFile\idgard.sqlite";

                                    Utilities.Log("Temp path: " + pathOfdb);

                                    if (File.Exists(pathOfdb))
                                    {
                                        try
                                        {
                                            Utilities.Log("Database exists: " + pathOfdb);

                                            // The SQL for patch i is the resource string named
                                            // "Patch" plus the number, for example Patch4. The
                                            // whole string runs as one ExecuteNonQuery call.
                                            string getPatch = Resource.ResourceManager.GetString("Patch" + i.ToString());
                                            using (SQLiteConnection sqlcon = new SQLiteConnection("data source=" + pathOfdb))
                                            {
                                                using (SQLiteCommand sqlcmd = new SQLiteCommand(sqlcon))
                                                {
                                                    sqlcon.Open();
                                                    sqlcmd.CommandText = getPatch;
                                                    sqlcmd.ExecuteNonQuery();
                                                    sqlcon.Close();
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failure on one database is logged and the loop
                                            // moves to the next user and patch, so a database can
                                            // end up missing some patches.
                                            Utilities.Log(ex.Message);
                                            if (ex.InnerException != null)
                                            {
                                                Utilities.Log(ex.InnerException.ToString());
                                            }
                                        }
                                    }
                                }

                                Utilities.Log("User vise database patch process completed");
                            }
                            catch (Exception ex)
                            {
                                Utilities.Log(ex.Message);
                                if (ex.InnerException != null)
                                {
                                    Utilities.Log(ex.InnerException.ToString());
                                }
                            }
                        }
                    });
                }

                Utilities.Log("User wise apply database patch process completed");
            }
            catch (Exception ex)
            {
                Utilities.Log(ex.Message);
                if (ex.InnerException != null)
                {
                    Utilities.Log(ex.InnerException.ToString());
                }
            }
        }

        /// <summary>
        /// Restart window explorer for overlay related changes
        /// </summary>
        public static async Task RestartWindowsExplorer()
        {
            try
            {
                await Task.Run(() =>
                {
                    try
                    {
                        // Every process named exactly "explorer" is killed; nothing here starts a
                        // new one. The fixed 1000 ms pause follows the kills. All errors,
                        // including access failures, are swallowed.
                        Process[] processes = Process.GetProcesses();
                        foreach (Process p in processes)
                        {
                            if (p.ProcessName.Equals("explorer"))
                            {
                                p.Kill();
                            }
                        }

                        Task.Delay(1000).Wait();
                    }
                    catch
                    {
                    }
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copy database from $temp$ directory to user local folder
        /// </summary>
        public static void CopyDbFileFromTemp()
        {
            try
            {
                Utilities.Log("Copy patched database to respective user database");

                // The parent of the user data folder is kept only for logging; it is replaced
                // below when the install-location key exists.
                string userPathForIdgard = PT_Installer_StorageLocation.GetDataFilePath();
                userPathForIdgard = Path.GetDirectoryName(userPathForIdgard);

                string src = PT_Installer_StorageLocation.GetBackupPath();
                Utilities.Log("Source folder is : " + src);

                if (Directory.Exists(src))
                {
                    Utilities.Log("Source folder found in current user temp directory");

                    string userPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    userPath = userPath.Substring(0, userPath.LastIndexOf('\\'));

                    Utilities.Log("Copy database from temp directory to local folder process started");
                    // First pass: for each backup folder whose name matches an existing profile
                    // folder, the EventsLog file is deleted from the backup, ignoring errors, then
                    // the backed-up tree is copied into that user's AppData\Local, overwriting
                    // files.
                    foreach (string eachFolder in Directory.GetDirectories(src))
                    {
                        var userName = Path.GetFileName(eachFolder);

                        if (Directory.Exists(userPath + @"\" + userName))
                        {
                            try
                            {
                                if (File.Exists(src + @"\" + userName + @"\{3C2CD56B-4E34-4219-B967-773BC956C93C}\Bin\EventsLog"))
                                {
                                    File.Delete(src + @"\" + userName + @"\{3C2CD56B-4E34-4219-B967-773BC956C93C}\Bin\EventsLog");
                                }
                            }
                            catch
                            {
                            }
                            // This existence check only decides which log line is written; the
                            // copy below runs either way.
                            if (Directory.Exists(userPath + @"\" + userName + @"\AppData\Local\{3C2CD56B-4E34-4219-B967-773BC956C93C}"))
                            {
                                Utilities.Log(userPath + @"\" + userName + @"\AppData\Local\{3C2CD56B-4E34-4219-B967-773BC956C93C} Exists on this location.");
                            }
                            else
                            {
                                Utilities.Log(userPath + @"\" + userName + @"\AppData\Local\{3C2CD56B-4E34-4219-B967-773BC956C93C} does not Exists on this location.");
                            }
                            new Microsoft.VisualBasic.Devices.Computer().FileSystem.CopyDirectory(src + @"\" + userName + @"\{3C2CD56B-4E34-4219-B967-773BC956C93C}",
                                  userPath + @"\" + userName + @"\AppData\Local\{3C2CD56B-4E34-4219-B967-773BC956C93C}", true);
                        }
                    }
                    // Second pass with the same steps, but the profile root is built from the
                    // system drive, for example C:\Windows\system32 gives C:\Users. When the
                    // profiles already sit there, the same users are copied again with overwrite.
                    foreach (string eachFolder in Directory.GetDirectories(src))
                    {
                        Utilities.Log("User path : " + eachFolder);

                        string userName = Path.GetFileName(eachFolder);

                        userPath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Users");

                        Utilities.Log("PC' user path is : " + userPath + @"\" + userName);
                        if (Directory.Exists(userPath + @"\" + userName))
                        {
                            try
                            {
                                if (File.Exists(src + @"\" + userName + @"\{3C2CD56B-4E34-4219-B967-773BC956C93C}\Bin\EventsLog"))
                                {
                                    File.Delete(src + @"\" + userName + @"\{3C2CD56B-4E34-4219-B967-773BC956C93C}\Bin\EventsLog");
                                }
                            }
                            catch
                            {
                            }
                            if (Directory.Exists(userPath + @"\" + userName + @"\AppData\Local\{3C2CD56B-4E34-4219-B967-773BC956C93C}"))
                            {
                                Utilities.Log(userPath + @"\" + userName + @"\AppData\Local\{3C2CD56B-4E34-4219-B967-773BC956C93C} Exists on this location.");
                            }
                            else
                            {
                                Utilities.Log(userPath + @"\" + userName + @"\AppData\Local\{3C2CD56B-4E34-4219-B967-773BC956C93C} does not Exists on this location.");
                            }

                            Utilities.Log("Copy path is : " + userPath + @"\" + userName + @"\AppData\Local\{3C2CD56B-4E34-4219-B967-773BC956C93C}");

                            new Microsoft.VisualBasic.Devices.Computer().FileSystem.CopyDirectory(src + @"\" + userName + @"\{3C2CD56B-4E34-4219-B967-773BC956C93C}",
                                  userPath + @"\" + userName + @"\AppData\Local\{3C2CD56B-4E34-4219-B967-773BC956C93C}", true);
                        }
                    }

                    Utilities.Log("Copy database from temp directory to local folder process completed");

                    Utilities.Log("Old config file copy to prgramme files folder");
                    // The old Config.ini from the backup root overwrites DataFile\Config.ini under
                    // the recorded InstallLocation. A missing key skips this, while a missing
                    // value or source file throws into the outer catch.
                    RegistryKey ikey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\LORRATO\SELVAVO");
                    if (ikey != null)
                    {
                        userPathForIdgard = ikey.GetValue("InstallLocation").ToString();

                        Utilities.Log("New installed location is : " + userPathForIdgard);

                        userPathForIdgard += @"\DataFile\Config.ini";

                        Utilities.Log("New Destination location is : " + userPathForIdgard);

                        new Microsoft.VisualBasic.Devices.Computer().FileSystem.CopyFile(src + @"\Config.ini", userPathForIdgard, true);
                    }
                    Utilities.Log("Old config file copy to prgramme files folder completed");

                }
            }
            catch (Exception ex)
            {
                // Any failure ends the whole copy and is only logged, so users not yet handled
                // keep their current data.
                Utilities.Log(ex.Message);
            }
        }
    }
}
