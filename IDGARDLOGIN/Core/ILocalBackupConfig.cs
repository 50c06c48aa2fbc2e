/*
 * Describes read-only backup settings: version, archive and log locations, username and per-box
 * default folders, plus whether a backup exists and the last archive's full path.
 */
namespace IDGARDLOGIN.Core
{
    public interface ILocalBackupConfig
    {
        string Version { get; }
        string Folder { get; }
        string Filename { get; }
        string LogFolder { get; }
        string LogFilename { get; }
        string GetBoxDefaultLocalFolder(string boxName);
        bool BackupExists { get; }
        string Username { get; }
        string GetFullPathOfLastArchive();
    }
};
