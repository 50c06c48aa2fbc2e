using System;
using System.IO;
using System.Linq;
using PT_Installer_Shared;
using RALNONIA;

namespace IDGARDLOGIN.Core
{
    /// <summary>
    /// Where a user's local backup archives and their log live: a folder of the user under the
    /// recovery folder, one zip archive per backup.
    /// </summary>
    public class LocalBackupConfig : ILocalBackupConfig
    {
        public LocalBackupConfig(string username)
        {
            Username = username;
        }

        public string Username { get; }

        public string Version => PT_Installer_Constants.AppVersion;

        public string Folder => Path.Combine(PT_Installer_StorageLocation.GetRecoveryPath(), "LocalBackup", Username);

        public string Filename => Username + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip";

        public string LogFolder => Folder;

        public string LogFilename => "LocalBackup.log";

        /// <summary>
        /// The box's folder under the default sync directory (UI_Settings_DefaultSyncDirectory,
        /// else the IDGARD folder of the user profile).
        /// </summary>
        public string GetBoxDefaultLocalFolder(string boxName)
        {
            var syncDirectory = SqliteConnection.Get_UI_Settings<string>("UI_Settings_DefaultSyncDirectory");
            if (string.IsNullOrEmpty(syncDirectory))
                syncDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "IDGARD");
            return Path.Combine(syncDirectory, boxName);
        }

        public bool BackupExists => Directory.Exists(Folder) && Directory.EnumerateFiles(Folder, "*.zip").Any();

        public string GetFullPathOfLastArchive()
        {
            return Directory.EnumerateFiles(Folder, "*.zip").OrderBy(File.GetLastWriteTimeUtc).Last();
        }
    }
}
