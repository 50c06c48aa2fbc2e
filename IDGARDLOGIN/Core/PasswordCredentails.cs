/*
 * Saves, loads and deletes one credentials file per username in the Bin folder. The username and
 * password are stored as UTF-8 JSON encrypted with DPAPI in the current-user scope, so only the
 * same Windows user can read them back.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using PT_Installer_Shared;

namespace IDGARDLOGIN.Core
{
    /// <summary>
    /// A user's remembered credentials, kept in the user data folder and protected for the
    /// current Windows user (DPAPI).
    /// </summary>
    public static class PasswordCredentails
    {
        public class Credentials
        {
            public string Username { get; set; }
            public string Password { get; set; }
        }

        /// <summary>
        /// Plain concatenation places the username in the file name as given; for "ann" the path is
        /// GetBinPath() + "Credentials_ann".
        /// </summary>
        static string PathOf(string username) => PT_Installer_StorageLocation.GetBinPath() + "Credentials_" + username;

        /// <summary>The remembered credentials of the user, or null without any.</summary>
        public static Credentials GetCredentials(string username)
        {
            // A null or empty name and a missing file both return null; a file that cannot be
            // decrypted makes Unprotect throw.
            if (string.IsNullOrEmpty(username) || !File.Exists(PathOf(username)))
                return null;

            var json = ProtectedData.Unprotect(File.ReadAllBytes(PathOf(username)), null, DataProtectionScope.CurrentUser);
            return JsonConvert.DeserializeObject<Credentials>(Encoding.UTF8.GetString(json));
        }

        public static void SaveCredentials(string username, string password)
        {
            var json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new Credentials { Username = username, Password = password }));
            // Overwrites any earlier file for the same user.
            File.WriteAllBytes(PathOf(username), ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
        }

        public static void RemoveCredentials(string username)
        {
            // File.Delete does nothing when the file is missing.
            if (!string.IsNullOrEmpty(username))
                File.Delete(PathOf(username));
        }
    }
}
