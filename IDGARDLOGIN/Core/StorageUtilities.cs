using System.IO;
using System.Text;
using Newtonsoft.Json;
using PT_Installer_Shared;
using RALNONIA;
using TalreRa.Core;
using ViewerStorage = SELVAVO.Core.StorageUtilities;

namespace IDGARDLOGIN.Core
{
    /// <summary>
    /// The login's storage calls, on the viewer's storage code (SELVAVO.Core.StorageUtilities):
    /// one key and one encryption for both programs.
    /// </summary>
    public static class StorageUtilities
    {
        public static string EncryptionKey
        {
            get => ViewerStorage.EncryptionKey;
            set => ViewerStorage.EncryptionKey = value;
        }

        public static string GenerateIK() => ViewerStorage.GenerateIK();

        /// <summary>
        /// Writes the value as encrypted JSON into the Bin folder, where ReadJsonLocal reads it.
        /// </summary>
        public static void WriteJsonLocal<T>(string filename, T value)
        {
            var json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            File.WriteAllBytes(PT_Installer_StorageLocation.GetBinPath() + filename, ViewerStorage.AES_Encrypt(json));
        }

        /// <summary>Removes the stored session and user type.</summary>
        public static void ClearUserSession()
        {
            File.Delete(PT_Installer_StorageLocation.GetBinPath() + "UserSession");
            File.Delete(PT_Installer_StorageLocation.GetBinPath() + "Usertype");
        }

        /// <summary>Removes the offline password from the database, where the viewer reads it.</summary>
        public static void ClearOfflinePasswordFromDB()
        {
            SqliteConnection.Set_UI_Settings<string>(OfflineBoxes.OfflinePasswordSetting, null);
        }

        /// <summary>The UI setting under which a user turned off the local-backup offer.</summary>
        public static string DoNotShowSettingOf(string username) => "UI_Settings_LocalBackupDoNotShow_" + username;

        /// <summary>Whether the user asked not to be offered a local backup again.</summary>
        public static bool GetDoNoShowSetting(string username)
        {
            return SqliteConnection.Get_UI_Settings<bool>(DoNotShowSettingOf(username));
        }
    }
}
