/*
 * Backs up per-user SQLite databases and the installed INI file before an upgrade. It then patches
 * the backed-up databases with SQL scripts chosen from the previously installed version and
 * carries INI settings into the current user's registry. CopyDBFileToTemp fills the backup folder
 * that ApplyPatch and ReadIniFromTemp read, so it has to run before them. Main only writes the
 * start, outcome and end banners to the setup log and returns 0 on success or -1 on failure.
 */
using System.Data.SQLite;
using PT_Installer_Shared;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using Microsoft.VisualBasic.Devices;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Resource = BeforeInstallation.Resource;

namespace BeforeInstallation
{
    public class PreInstallation
    {
        /// <summary>
        /// The finally block runs after the return value is fixed, so the ending banner follows
        /// either the success line or the error text.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                PT_Installer_Logger.Show_DoNotCloseWindow_ToConsole();

                Core.Utility.Log(PT_Installer_Logger.GetText_BeginningLogFile("PreInstallation"));

                Core.Utility.Log("===BeforeInstallation process completed successfully===");

                return 0;
            }
            catch (Exception ex)
            {
                Core.Utility.Log(PT_Installer_Logger.GetText_ErroringLogFile("PreInstallation", ex));

                return -1;
            }
            finally
            {
                Core.Utility.Log(PT_Installer_Logger.GetText_EndingLogFile("PreInstallation"));
            }
        }

        public static async Task ReadIniFromTemp()
        {
            Core.Utility.Log("Read Ini process started");

            // The file and registry work runs on a thread-pool thread; the caller resumes after
            // it, so the completion line is logged after the work is done.
            await Task.Run(() =>
            {
                var iniPath = Path.Combine(PT_Installer_StorageLocation.GetBackupPath(), "Config.ini");
                // Without a backed-up INI nothing is written to the registry, though both log
                // lines still appear.
                if (!File.Exists(iniPath))
                    return;

                var iniValue = new IniFile(iniPath);
                // ReadValue returns an empty string for any missing key, so the comparisons below
                // never see null.
                var dataDirVal = iniValue.ReadValue("IDGARDGENERALSETTINGS", "DataDirectory");
                var multiUser = iniValue.ReadValue("IDGARDGENERALSETTINGS", "MultipleUser");
                var sso = iniValue.ReadValue("IDGARDGENERALSETTINGS", "SSO");
                var ssoproxyhost = iniValue.ReadValue("IDGARDGENERALSETTINGS", "SSOProxyHost");

                // CreateSubKey opens the key if it exists and creates it otherwise, so existing
                // values are overwritten.
                RegistryKey regKey = Registry.CurrentUser.CreateSubKey(@"Software\LORRATO\SELVAVO");
                if (regKey != null)
                {
                    Core.Utility.Log("New registry created : " + regKey.ToString());
                    // A backslash is appended unconditionally: D:\Data becomes D:\Data\, and an
                    // empty or missing setting becomes a lone backslash.
                    dataDirVal = dataDirVal + "\\";
                    regKey.SetValue("drabevexPath", dataDirVal);

                    // Only a case-insensitive "true" stores "1"; any other text, including empty,
                    // stores an empty string rather than removing the value.
                    if (multiUser.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        regKey.SetValue("MultiUser", "1");
                    }
                    else
                    {
                        regKey.SetValue("MultiUser", "");
                    }

                    if (sso.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        regKey.SetValue("SSOenable", "1");
                    }
                    else
                    {
                        regKey.SetValue("SSOenable", "");
                    }

                    regKey.SetValue("SSOUrl", ssoproxyhost);
                    regKey.Close();
                }
            });

            Core.Utility.Log("Read Ini process completed");
        }

        public static async Task CopyDBFileToTemp()
        {
            Core.Utility.Log("Copy DB file to Temp process started");

            if (!Directory.Exists(PT_Installer_StorageLocation.GetBackupPath()))
            {
                Directory.CreateDirectory(PT_Installer_StorageLocation.GetBackupPath());
            }
            string outputFolder = PT_Installer_StorageLocation.GetBackupPath();
            string usersDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Drops the last path segment to reach the profiles root, e.g. C:\Users\name becomes
            // C:\Users, so every profile folder on the machine is scanned, not only the current
            // user's.
            usersDirectoryPath = usersDirectoryPath.Substring(0, usersDirectoryPath.LastIndexOf('\\'));

            Core.Utility.Log("Copy database to temp directory process started");
            await Task.Run(() =>
            {
                //Find user directories from Users folder path
                foreach (string dname in Directory.GetDirectories(usersDirectoryPath))
                {
                    string user_path = dname + "\\AppData\\Local\\" + PT_Installer_StorageLocation.AssemblyGuidOfDatabaseService;

                    //Look for the sqlite file (implying it's a DRABEVEX user) in the user directory path
                    if (File.Exists(user_path + "\\DataFile\\drabevex.sqlite"))
                    {

                        string dname_only = Path.GetFileName(dname);

                        // The whole GUID folder is copied, overwriting existing files, to
                        // backup\<profile folder>\<GUID>; ApplyPatch looks for databases in this
                        // layout.
                        new Computer().FileSystem.CopyDirectory(user_path, outputFolder + "\\" + dname_only + "\\" + PT_Installer_StorageLocation.AssemblyGuidOfDatabaseService, true);
                    }
                }

                // The x86 location is tried first, and the return skips the second location once a
                // copy is made; if neither exists, no INI is backed up.
                string configPath = Path.Combine(Path.GetPathRoot(System.Environment.SystemDirectory), @"Program Files (x86)\Uniscon\SelvaVo\DataFile\Config.ini");
                if (File.Exists(configPath))
                {
                    new Computer().FileSystem.CopyFile(configPath, outputFolder + "\\Config.ini", true);
                    return;
                }

                configPath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), @"Program Files\Lorrato\SelvaVo\DataFile\Config.ini");
                if (File.Exists(configPath))
                {
                    new Computer().FileSystem.CopyFile(configPath, outputFolder + "\\Config.ini", true);
                    return;
                }
            });

            Core.Utility.Log("Copy database to temp directory process completed");
        }

        /// <summary>
        /// Writes the value as a string, whatever its type, under the current user's DRABEVEX key.
        /// </summary>
        public static void SetRegistry(string Key, object Value)
        {
            RegistryKey regKey = Registry.CurrentUser.CreateSubKey(@"Software\DRABEVEX");
            regKey.SetValue(Key, Value.ToString());
            regKey.Close();
        }

        public static void CopyIniFileToTemp()
        {
            // A missing key gives null, and the null-conditional treats that like a missing value,
            // so nothing is copied or logged.
            RegistryKey regkey = Registry.CurrentUser.OpenSubKey(@"Software\DRABEVEX");
            var installedLoc = regkey?.GetValue("InstalledLocation");
            if (installedLoc != null)
            {
                string configPath = Path.Combine(installedLoc.ToString(), "DataFile", "Config.ini");
                if (File.Exists(configPath))
                {
                    // Copies into the root of the system temp folder, overwriting any earlier
                    // copy; the log line below is written even when no INI exists at that
                    // location.
                    File.Copy(configPath, Path.Combine(Path.GetTempPath(), "Config.ini"), true);
                }

                Core.Utility.Log("Back up of INI file process completed");
            }
        }

        /// <summary>
        /// Cchecking the version of DrabeVex set table apply the patch
        /// </summary>
        public static void ApplyPatch()
        {
            try
            {
                // An installed version below a key starts at that key's patch index; the last
                // value, 14, is the highest patch run.
                Dictionary<string, int> DictVer = new Dictionary<string, int>()
                {
                    { "5.2.0.40", 0 },
                    { "5.2.0.41", 1 },
                    { "5.2.0.42", 2 },
                    { "5.2.0.43", 3 },
                    { "5.2.0.44", 4 },
                    { "5.2.0.45", 4 },
                    { "5.2.0.46", 4 },
                    { "5.2.0.47", 5 },
                    { "5.2.0.48", 5 },
                    { "5.2.0.49", 5 },
                    { "5.2.0.50", 6 },
                    { "5.2.0.51", 7 },
                    { "5.2.0.52", 8 },
                    { "5.2.0.53", 8 },
                    { "5.2.0.54", 9 },
                    { "5.2.0.55", 9 },
                    { "5.2.0.56", 10 },
                    { "5.2.0.57", 11 },
                    { "5.2.0.59", 12 },
                    { "5.2.0.60", 13 },
                    { "5.2.0.68", 14 }
                };
                RegistryKey drabevexReg = Registry.CurrentUser.OpenSubKey(@"Software\DRABEVEX");
                if (drabevexReg != null && drabevexReg.GetValue("Version") != null)
                {
                    string Prevver = drabevexReg.GetValue("Version")
                        .ToString();
                    int indexval = -1;
                    foreach (string item in DictVer.Keys)
                    {
                        // A version string that Version can't parse throws here, and the outer
                        // catch ends the method without applying a patch.
                        var previousVer = new Version(Prevver);
                        var comparingVer = new Version(item);
                        if (previousVer < comparingVer)
                        {
                            indexval = DictVer[item];
                            break;
                        }
                    }

                    if (indexval == -1)
                        return;
                    // CopyDBFileToTemp keeps each user's database in a subfolder named after the
                    // profile folder, so every backed-up user gets the patch.
                    string[] userBackups = Directory.GetDirectories(PT_Installer_StorageLocation.GetBackupPath());
                    // Patches run in ascending order, and each one is applied to every user's
                    // database before the next starts.
                    for (int i = indexval; i <= DictVer.Last().Value; i++)
                    {
                        foreach (string userBackup in userBackups)
                        {
                            try
                            {
                                string databasepath = userBackup + @"\" + PT_Installer_StorageLocation.AssemblyGuidOfDatabaseService + @"\DataFile\drabevex.sqlite";
                                if (File.Exists(databasepath))
                                {
                                    // A missing resource, such as Patch4, returns null; the resulting
                                    // failure is caught below and the loop moves on to the next patch.
                                    // The first patch is named "Patch", without an index.
                                    string updatequery = Resource.ResourceManager.GetString(i == 0 ? "Patch" : "Patch" + i);
                                    // Each patch opens its own connection to the backed-up copy,
                                    // so the database inside the user profile is left untouched.
                                    using (SQLiteConnection sqlConnection = new SQLiteConnection("data source=" + databasepath))
                                    using (SQLiteCommand sqlQuery = new SQLiteCommand(sqlConnection))
                                    {
                                        sqlConnection.Open();
                                        sqlQuery.CommandText = updatequery;
                                        sqlQuery.ExecuteNonQuery();
                                        sqlConnection.Close();
                                    }
                                }
                            }
                            catch { }
                        }
                    }   
                }
            }
                catch { }
        }
    }
}
