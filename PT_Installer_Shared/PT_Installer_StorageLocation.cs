/*
 * Resolves per-user folders inside a fixed-GUID subfolder of LocalApplicationData and creates each
 * folder on demand; it also resolves a backup folder under the system temp path.
 */
using System;
using System.IO;

namespace PT_Installer_Shared
{
    public static class PT_Installer_StorageLocation
    {
        /// <summary>
        /// Formatted with "B" and upper-cased, so the folder name is the GUID in braces with
        /// uppercase hex digits.
        /// </summary>
        public static readonly string AssemblyGuidOfDatabaseService = new Guid("3C2CD56B-4E34-4219-B967-773BC956C93C").ToString("B").ToUpper();

        internal static string UserDataFolder
        {
            get
            {
                var dataFolder =
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            AssemblyGuidOfDatabaseService);

                if (!Directory.Exists(dataFolder))
                {
                    Directory.CreateDirectory(dataFolder);
                }
                return dataFolder;
            }
        }

        /// <summary>
        /// Each call checks for the subfolder and creates it, so callers can write to it at once;
        /// the result ends in a separator, e.g. ...\{GUID}\Temp\.
        /// </summary>
        private static string GetGenericPath_WithTrailingSlash(string folder)
        {
            var path = Path.Combine(UserDataFolder, folder);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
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
            // Unlike the other getters, this path lies under the system temp folder and has no
            // trailing separator.
            var backupFullSubFolder = Path.Combine(Path.GetTempPath(), "IDGARDBACKUP");
            if (!Directory.Exists(backupFullSubFolder))
            {
                Directory.CreateDirectory(backupFullSubFolder);
            }
            return backupFullSubFolder;
        }
    }
}
