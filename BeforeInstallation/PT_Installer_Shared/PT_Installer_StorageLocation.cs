/*
 * Resolves the folders the installer works with and creates each one on request, so callers can
 * use the path at once. All of them except the backup folder live under a GUID-named folder in the
 * user's local application data; the backup folder sits in the system temp folder instead.
 */
using System;
using System.IO;

namespace PT_Installer_Shared
{
    public static class PT_Installer_StorageLocation
    {
        /// <summary>
        /// The "B" format gives the braced form, upper-cased here; this string also names the
        /// per-user folder that is looked up in each profile.
        /// </summary>
        public static readonly string AssemblyGuidOfDatabaseService = new Guid("3C2CD56B-4E34-4219-B967-773BC956C93C").ToString("B").ToUpper();

        internal static string UserDataFolder
        {
            get
            {
                string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AssemblyGuidOfDatabaseService);
                if (!Directory.Exists(userDataFolder))
                {
                    Directory.CreateDirectory(userDataFolder);
                }

                return userDataFolder;
            }
        }

        static string GetGenericPath_WithTrailingSlash(string folder)
        {
            string path = Path.Combine(UserDataFolder, folder);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // Only these paths end with a separator, so callers can append a file name directly;
            // GetBackupPath returns none.
            return path + Path.DirectorySeparatorChar;
        }

        public static string GetTempPath()
        {
            return GetGenericPath_WithTrailingSlash("Temp");
        }

        public static string GetBinPath()
        {
            return GetGenericPath_WithTrailingSlash("Bin");
        }

        public static string GetRecoveryPath()
        {
            return GetGenericPath_WithTrailingSlash("Recovery");
        }

        public static string GetDataFilePath()
        {
            return GetGenericPath_WithTrailingSlash("DataFile");
        }

        public static string GetBackupPath()
        {
            string backupPath = Path.Combine(Path.GetTempPath(), @"IDGARDBACKUP");
            if (!Directory.Exists(backupPath))
            {
                Directory.CreateDirectory(backupPath);
            }

            return backupPath;
        }
    }
}
