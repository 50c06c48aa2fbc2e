/*
 * Runs SQL against the application's per-user SQLite databases and writes install settings into
 * Config.ini in the install folder. SetUserPreferences resolves one database file and hands the
 * SQL to ExecuteCommand, which opens, runs and closes a connection for each call. ApplyDBPatches
 * and UpdateBoxInfo instead visit every folder under the system drive's Users directory and patch
 * each database found at the same fixed relative path. The methods that open databases log or
 * swallow their failures rather than throwing them to the caller.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PT_Installer_Shared;

namespace AfterInstalltionProcess.Core
{
    public class DBOperation
    {
        /// <summary>
        /// Runs the given SQL text against the database file in the shared data folder. Any
        /// exception, including one from resolving that folder, is dropped silently.
        /// </summary>
        public static void SetUserPreferences(string userPreference)
        {
            try
            {
                var datadirectory = PT_Installer_StorageLocation.GetDataFilePath();
                var userDatabase = Path.Combine(datadirectory, "Idgard.sqlite");
                // ExecuteCommand already catches and logs its own errors, so this catch only sees
                // failures from the path lookup and combine.
                ExecuteCommand(userPreference, userDatabase);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Executes userPreference as a non-query SQL statement on the file at userDatabase. A
        /// missing file is a silent no-op rather than a newly created database. Errors are logged
        /// with the message and, when present, the full inner exception.
        /// </summary>
        public static void ExecuteCommand(string userPreference, string userDatabase)
        {
            try
            {
                // Without this check, opening the connection would create a new empty database
                // file at that path.
                if (!File.Exists(userDatabase))
                    return;

                using (var dbConnection = new SQLiteConnection("data source=" + userDatabase))
                using (var sqlCommand = new SQLiteCommand(dbConnection))
                {
                    dbConnection.Open();

                    sqlCommand.CommandText = userPreference;

                    sqlCommand.ExecuteNonQuery();

                    dbConnection.Close();
                }
            }
            catch (Exception e)
            {
                Utilities.Log(e.Message);

                if (e.InnerException != null)
                {
                    Utilities.Log(e.InnerException.ToString());
                }
            }
        }

        /// <summary>
        /// Writes the chosen install options into DataFile\Config.ini under installedLocation, one
        /// key each in the general settings section, and then derives CustomPath from
        /// dataDirectory.
        /// </summary>
        public static void SavePreferencesToINIFile(string installedLocation, string dataDirectory, string EnableSSo
                                                    , string SSO, string SAML, string SSOProxyHost, string SAMLUrl, string MultipleUser
                                                    , string CheckCertificate)
        {
            var filePath = Path.Combine(installedLocation, "DataFile", "Config.ini");
            var currentUserPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\IDGARD";

            Utilities.Log("Current user path" + currentUserPath);

            Utilities.Log("From installation iDGARD path : " + dataDirectory);

            var iniFile = new IniFile(filePath);
            iniFile.WriteValue("IDGARDGENERALSETTINGS", "DataDirectory", dataDirectory);
            iniFile.WriteValue("IDGARDGENERALSETTINGS", "SSOEnabled", EnableSSo);
            iniFile.WriteValue("IDGARDGENERALSETTINGS", "SSO", SSO);
            iniFile.WriteValue("IDGARDGENERALSETTINGS", "SAML", SAML);
            iniFile.WriteValue("IDGARDGENERALSETTINGS", "SSOProxyHost", SSOProxyHost);
            iniFile.WriteValue("IDGARDGENERALSETTINGS", "SAMLUrl", SAMLUrl);
            iniFile.WriteValue("IDGARDGENERALSETTINGS", "MultipleUser", MultipleUser);
            iniFile.WriteValue("IDGARDGENERALSETTINGS", "CheckCertificate", CheckCertificate);
            
            
            // CustomPath is "false" only when dataDirectory matches, ignoring case, the
            // user-profile folder built above or the system-profile folder checked below. Any
            // other text gives "true", even the same folder with a trailing backslash.
            if (dataDirectory.Equals(currentUserPath, StringComparison.OrdinalIgnoreCase))
            {
                iniFile.WriteValue("IDGARDGENERALSETTINGS", "CustomPath", "false");
            }
            else
            {
                iniFile.WriteValue("IDGARDGENERALSETTINGS", "CustomPath", "true");
            }
            
            // With a system directory of C:\Windows\System32, the root is C:\ and this yields
            // C:\Users\SYSTEM followed by the fixed subfolder.
            var systemPath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Users", "SYSTEM", "IDGARD");
            
            Utilities.Log("System path : " + systemPath);
            // This check must stay after the if/else above, since it overwrites the "true" written
            // there.
            if (dataDirectory.Equals(systemPath, StringComparison.OrdinalIgnoreCase))
            {
                iniFile.WriteValue("IDGARDGENERALSETTINGS", "CustomPath", "false");
            }
        }

        /// <summary>
        /// Applies numbered SQL patch resources to every user's database, starting from the first
        /// patch whose threshold version is above the previously installed version. It does nothing
        /// when the MSI registry key or its Version value is absent.
        /// </summary>
        public static async Task ApplyDBPatches()
        {
            try
            {
                // GetKey returns HKEY_CURRENT_USER, so this check reads the current user's hive.
                using var key = Utilities.GetKey().OpenSubKey(PT_Installer_WinRegistry.MSIRegistryPath);
                if (key == null || key.GetValue("Version") == null)
                    return;

                // An empty or malformed InstalledVersion makes new Version throw inside the task.
                // The exception surfaces at the await and is logged by the outer catch.
                var version = PT_Installer_Constants.InstalledVersion;
                var versionPath = -1;
                // Maps each threshold version to the index of its patch resource, which is named
                // "Patch" plus that index.
                var lstVersionPath = new System.Collections.Generic.Dictionary<string, int>();
                lstVersionPath.Add("5.2.141", 0);
                lstVersionPath.Add("5.2.148", 1);

                await Task.Run(() =>
                {
                    // Picks the first threshold above the installed version. For 5.2.140 that is
                    // 5.2.141, index 0. For 5.2.145 it is 5.2.148, index 1. For 5.2.148 or later
                    // none matches and versionPath stays -1.
                    foreach (var v in lstVersionPath.Keys)
                    {
                        var fromVersion = new Version(v);
                        var installedVersion = new Version(version);

                        if (installedVersion >= fromVersion) continue;

                        versionPath = lstVersionPath[v];
                        break;
                    }
                });

                if (versionPath == -1)
                    return;

                await Task.Run(() =>
                {
                    var loopStart = versionPath;
                    // Runs every patch from the chosen index through the last entry's index. So
                    // 5.2.140 gets Patch0 then Patch1, and 5.2.145 gets only Patch1.
                    while (loopStart <= lstVersionPath.Last().Value)
                    {
                        try
                        {
                            var usersPath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Users");
                            // A failure listing the Users folder is caught per patch step, so the
                            // loop still advances to the next index.
                            var userDirectories = Directory.GetDirectories(usersPath);
                            foreach (var userDirectory in userDirectories)
                            {
                                // Each profile folder is probed at this fixed relative path, and
                                // folders without the file are skipped.
                                var userDatabase = userDirectory + @"\AppData\Local\{3C2CD56B-4E34-4219-B967-773BC956C93C}\DataFile\idgard.sqlite";

                                if (!File.Exists(userDatabase))
                                    continue;

                                var userPreference = Resource.ResourceManager.GetString("Patch" + loopStart);

                                // A database that cannot be patched is logged and the other users
                                // still get the patch.
                                try
                                {
                                    using (var dbConnection = new SQLiteConnection("data source=" + userDatabase))
                                    using (var sqlCommand = new SQLiteCommand(dbConnection))
                                    {
                                        dbConnection.Open();

                                        sqlCommand.CommandText = userPreference;

                                        sqlCommand.ExecuteNonQuery();

                                        dbConnection.Close();
                                    }
                                }
                                catch (Exception e)
                                {
                                    Utilities.Log(userDatabase + ": " + e.Message);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Utilities.Log(e.Message);
                        }

                        loopStart++;
                    }
                });
            }
            catch (Exception e)
            {
                Utilities.Log(e.Message);
            }
        }

        /// <summary>
        /// Turns every doubled backslash in box_info.dirpath into a single one, in each user's
        /// database found under the Users folder.
        /// </summary>
        [Obsolete("Avoid direct database access -> Move 'UpdateBoxInfo' to Database-Service")]
        public static async Task UpdateBoxInfo()
        {
            try
            {
                await Task.Run(() =>
                {
                    try
                    {
                        var usersPath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Users");
                        var userDirectories = Directory.GetDirectories(usersPath);
                        // Unlike ApplyDBPatches, this loop has no catch of its own; the only one
                        // is outside it. An error on one database therefore ends the update for
                        // all later folders.
                        foreach (var userDirectory in userDirectories)
                        {
                            var userDatabase = userDirectory + @"\AppData\Local\{3C2CD56B-4E34-4219-B967-773BC956C93C}\DataFile\idgard.sqlite";
                            
                            if (!File.Exists(userDatabase))
                                continue;

                            // In SQL the pattern is two backslash characters and the replacement
                            // is one, so a stored C:\\Data\\Box becomes C:\Data\Box. Rows without
                            // a doubled backslash are not touched.
                            const string userPreference = "update box_info set dirpath = replace(dirpath,'\\\\', '\\') where instr(dirpath,'\\\\') > 0";

                            using (var dbConnection = new SQLiteConnection("data source=" + userDatabase))
                            using (var sqlCommand = new SQLiteCommand(dbConnection))
                            {
                                dbConnection.Open();

                                sqlCommand.CommandText = userPreference;

                                sqlCommand.ExecuteNonQuery();

                                dbConnection.Close();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Utilities.Log(e.Message);
                    }
                });
            }
            catch
            {
            }
        }
    }
}
