/*
 * Derives AES keys and encrypts or decrypts bytes and files through TalreRa.Core.EncyptDecrypt.
 * Every key is a SHA-256 hash of EncryptionKey, which must be set first, combined in one of three
 * ways. Offline boxes append the offline password to it. Secure boxes and the byte methods'
 * default append DrabevexService.ClientSecret. Otherwise it is hashed alone. DecryptFile and
 * StoreEncryptFile form the round trip FileViewer uses: a hidden "~(secure)" plain copy is made
 * next to the file, and edited copies are encrypted back. Alongside these are token generation,
 * reading encrypted JSON settings and an offline password file, a MAC lookup, an install key
 * string and small byte and date helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using TalreRa.Core;
using Newtonsoft.Json;
using PT_Installer_Shared;
using DRABEVEX.Services;
using static RALNONIA.SqliteConnection;
using static PtViewer.App;

namespace SELVAVO.Core
{
    /// <summary>
    /// AES Encryption
    /// </summary>
    internal static class StorageUtilities
    {
        /// <summary>
        /// Encryption Key
        /// </summary>
        public static string EncryptionKey;
        /// <summary>
        /// Hashes the UTF-8 bytes of EncryptionKey afresh on each read, giving the 32 bytes of an
        /// AES-256 key. Of the methods here, only the plain branch of the file AES_Encrypt uses it.
        /// </summary>
        public static byte[] encryptionKey
        {
            get
            {
                var bsEnc = Encoding.UTF8.GetBytes(EncryptionKey);
                return new System.Security.Cryptography.SHA256Managed().ComputeHash(bsEnc);
            }
        }

        /// <summary>
        /// IsDirectoryEmpty
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsDirectoryEmpty(string path)
        {
            // The enumeration is lazy, so Any stops at the first file or subfolder. A missing
            // directory throws DirectoryNotFoundException.
            return !Directory.EnumerateFileSystemEntries(path).Any();
        }

        /// <summary>
        /// Encryption
        /// </summary>
        /// <param name="bytesToBeEncrypted"></param>
        /// <returns></returns>
        public static byte[] AES_Encrypt(byte[] bytesToBeEncrypted, bool isOfflineBox = false)
        {
            // The default, false, picks the client-secret key, which is how ReadJsonLocal decrypts
            // its settings.
            if (isOfflineBox)
            {
                // The offline password is joined as text before hashing: "key" plus "pw" hashes
                // "keypw".
                var bsEnc = Encoding.UTF8.GetBytes(EncryptionKey + PtViewer.App.OfflinePassword);
                var encryptionKeyHash = new System.Security.Cryptography.SHA256Managed().ComputeHash(bsEnc);
                return TalreRa.Core.EncyptDecrypt.AES_Encrypt(bytesToBeEncrypted, encryptionKeyHash);
            }
            else
            {
                var bsEnc = Encoding.UTF8.GetBytes(EncryptionKey);
                // The secret's bytes go after the UTF-8 key bytes, so swapping their order would
                // give a different hash.
                bsEnc = StorageUtilities.CombineByteArray(bsEnc, DrabevexService.ClientSecret);
                var encryptionKeyHash = new System.Security.Cryptography.SHA256Managed().ComputeHash(bsEnc);
                return TalreRa.Core.EncyptDecrypt.AES_Encrypt(bytesToBeEncrypted, encryptionKeyHash);
            }
        }

        /// <summary>
        /// Decryption
        /// </summary>
        /// <param name="bytesToBeDecrypted"></param>
        /// <returns></returns>
        public static byte[] AES_Decrypt(byte[] bytesToBeDecrypted, bool isOfflineBox = false)
        {
            // Must get the same flag that was used to encrypt, or the key differs and decryption
            // fails.
            if (isOfflineBox)
            {
                var bsEnc = Encoding.UTF8.GetBytes(EncryptionKey + PtViewer.App.OfflinePassword);
                var encryptionKeyHash = new System.Security.Cryptography.SHA256Managed().ComputeHash(bsEnc);
                return TalreRa.Core.EncyptDecrypt.AES_Decrypt(bytesToBeDecrypted, encryptionKeyHash);
            }
            else
            {
                var bsEnc = Encoding.UTF8.GetBytes(EncryptionKey);
                bsEnc = StorageUtilities.CombineByteArray(bsEnc, DrabevexService.ClientSecret);
                var encryptionKeyHash = new System.Security.Cryptography.SHA256Managed().ComputeHash(bsEnc);
                return TalreRa.Core.EncyptDecrypt.AES_Decrypt(bytesToBeDecrypted, encryptionKeyHash);
            }
        }

        /// <summary>
        /// drabeVexEncryptService
        /// </summary>
        /// <param name="decryptefile"></param>
        /// <param name="normalfile"></param>
        public static void AES_Decrypt(string decryptefile, string normalfile, bool isOfflineBox = false)
        {
            if (isOfflineBox)
            {
                var bsEnc = Encoding.UTF8.GetBytes(EncryptionKey + PtViewer.App.OfflinePassword);
                var encryptionKeyHash = new System.Security.Cryptography.SHA256Managed().ComputeHash(bsEnc);
                TalreRa.Core.EncyptDecrypt.AES_Decrypt(decryptefile, normalfile, encryptionKeyHash);
            }
            else
            {
                var bsEnc = Encoding.UTF8.GetBytes(EncryptionKey);
                bsEnc = StorageUtilities.CombineByteArray(bsEnc, DrabevexService.ClientSecret);
                var encryptionKeyHash = new System.Security.Cryptography.SHA256Managed().ComputeHash(bsEnc);
                TalreRa.Core.EncyptDecrypt.AES_Decrypt(decryptefile, normalfile, encryptionKeyHash);
            }
        }

        /// <summary>
        /// drabeVexEncryptService
        /// </summary>
        /// <param name="inputfile"></param>
        /// <param name="outputfile"></param>
        public static void AES_Encrypt(string inputfile, string outputfile, bool isOfflineBox = false, bool isSecureBox = false)
        {
            // Offline wins when both flags are true. With neither flag, the key is the bare
            // encryptionKey hash without the client secret, a key DecryptFile never uses.
            if (isOfflineBox)
            {
                // The password here comes from OfflineBoxes.ReadOfflinePassword, while the decrypt
                // methods use App.OfflinePassword; both must give the same text for an offline box
                // file to decrypt again.
                var bsEnc = Encoding.UTF8.GetBytes(EncryptionKey + TalreRa.Core.OfflineBoxes.ReadOfflinePassword());
                var encryptionKeyHash = new System.Security.Cryptography.SHA256Managed().ComputeHash(bsEnc);
                TalreRa.Core.EncyptDecrypt.AES_Encrypt(inputfile, outputfile, encryptionKeyHash);
            }
            else if (isSecureBox)
            {
                var bsEnc = Encoding.UTF8.GetBytes(EncryptionKey);
                bsEnc = StorageUtilities.CombineByteArray(bsEnc, DrabevexService.ClientSecret);
                var encryptionKeyHash = new System.Security.Cryptography.SHA256Managed().ComputeHash(bsEnc);
                TalreRa.Core.EncyptDecrypt.AES_Encrypt(inputfile, outputfile, encryptionKeyHash);
            }
            else
            {
                TalreRa.Core.EncyptDecrypt.AES_Encrypt(inputfile, outputfile, encryptionKey);
            }
        }

        public static async Task StoreEncryptFile(string inputfile, string outputfile, bool offlineParameter = false)
        {
            try
            {
                var offline = false;

                // Passing true skips the check and uses the offline key. Passing false checks
                // outputfile and, if it is not in an offline box, uses the secure-box key.
                if (!offlineParameter)
                    offline = await TalreRa.Core.OfflineBoxes.IsBoxOffline(outputfile);

                // A file outside an offline box is a secure-box file, written with the same key
                // (EncryptionKey plus client secret) that DecryptFile reads it back with.
                AES_Encrypt(inputfile, outputfile, offline || offlineParameter, !(offline || offlineParameter));
            }
            catch (System.Security.Cryptography.CryptographicException cryptoEx)
            {
                throw cryptoEx;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the path of the hidden plain copy. It returns null when an exception other than
        /// the three passed-on kinds occurs, after the partial copy is removed.
        /// </summary>
        public static async Task<string> DecryptFile(string normalfilepath, string filename)
        {
            var fileEncrypted = string.Empty;
            try
            {
                await Task.Run(() =>
                {
                    // Blocks on the async check; this runs inside Task.Run, off the calling thread.
                    // GetResult passes its error on unwrapped, so the catches below see it.
                    var offlineBox = TalreRa.Core.OfflineBoxes.IsBoxOffline(normalfilepath).GetAwaiter().GetResult();

                    // "report.pdf.enc" becomes "~(secure)report.pdf". A name with no dot makes
                    // LastIndexOf return -1, so Substring throws and the general catch returns
                    // null.
                    fileEncrypted = normalfilepath + "\\~(secure)" + filename.Substring(0, filename.LastIndexOf("."));
                    // A copy left from before is removed so decryption writes a fresh file.
                    if (File.Exists(fileEncrypted))
                        File.Delete(fileEncrypted);

                    AES_Decrypt(normalfilepath + "\\" + filename, fileEncrypted, offlineBox);

                    // Hiding keeps the copy out of normal folder views.
                    File.SetAttributes(fileEncrypted, FileAttributes.Hidden);
                    // Creation time is the baseline FileViewer compares the last write time
                    // against, with both trimmed to whole seconds; a save after this point marks
                    // the copy as edited.
                    File.SetCreationTime(fileEncrypted, DateTime.Now);
                });

                return fileEncrypted;
            }
            catch (System.Security.Cryptography.CryptographicException cryptoEx)
            {
                // Each catch removes any partial plain copy before passing the error on.
                if (File.Exists(fileEncrypted))
                    File.Delete(fileEncrypted);

                throw cryptoEx;
            }
            catch (UnauthorizedAccessException)
            {
                if (File.Exists(fileEncrypted))
                    File.Delete(fileEncrypted);

                throw;
            }
            catch (IOException)
            {
                if (File.Exists(fileEncrypted))
                    File.Delete(fileEncrypted);

                throw;
            }
            catch (Exception)
            {
                // Other errors are swallowed here, and control falls through to return null.
                if (File.Exists(fileEncrypted))
                    File.Delete(fileEncrypted);
            }

            return null;
        }

        /// <summary>
        /// Random Tocken
        /// </summary>
        /// <returns></returns>
        public static string GenerateRandomToken()
        {
            // Builds 20 characters from the 62 listed. Each uses four random bytes scaled by 2^32
            // into [0,1), so the index is 0 to 61: a value of 2^31 gives 0.5, index 31, 'f'.
            var Token = string.Empty;
            var chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                var buffer = new byte[4];
                for (int i = 0; i < 20; i++)
                {
                    rng.GetBytes(buffer);
                    double randNum = BitConverter.ToUInt32(buffer, 0) / (uint.MaxValue + 1.0);
                    Token += chars[Convert.ToInt32(Math.Floor(randNum * chars.Length))].ToString();
                }
            }
            return Token;
        }

        public static T JsonDeserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Reads LocalApplicationData\&lt;service GUID&gt;\Bin\filename and decrypts it with the
        /// client-secret key. A missing file or any error returns default(T), which is null for a
        /// class.
        /// </summary>
        public static T ReadJsonLocal<T>(string filename) where T : new()
        {
            try
            {
                var jsonFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), PT_Installer_StorageLocation.AssemblyGuidOfDatabaseService, "Bin");

                if (File.Exists(jsonFile + @"\" + filename))
                {
                    byte[] json = null;

                    if (!Directory.Exists(jsonFile))
                        Directory.CreateDirectory(jsonFile);

                    json = File.ReadAllBytes(jsonFile + @"\" + filename);

                    json = StorageUtilities.AES_Decrypt(json);
                    return SELVAVO.Core.StorageUtilities.JsonDeserialize<T>
                        (System.Text.Encoding.UTF8.GetString(json));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return default(T);
        }

        /// <summary>
        /// Returns an empty string when the file is missing or anything fails. binPath is joined to
        /// the name by concatenation, so it is expected to end in a separator.
        /// </summary>
        public static string ReadOfflinePasswordLocal(string filename)
        {
            try
            {
                // This file decrypts with user name plus MAC in place of EncryptionKey; the key is
                // made here, so EncryptionKey stays as it is for work running at the same time.
                var bsEnc = Encoding.UTF8.GetBytes(Environment.UserName + FetchMacId());
                bsEnc = StorageUtilities.CombineByteArray(bsEnc, DrabevexService.ClientSecret);
                var encryptionKeyHash = new System.Security.Cryptography.SHA256Managed().ComputeHash(bsEnc);

                var binPath = PT_Installer_StorageLocation.GetBinPath();

                if (File.Exists(binPath + filename))
                {
                    var data = TalreRa.Core.EncyptDecrypt.AES_Decrypt(File.ReadAllBytes(binPath + filename), encryptionKeyHash);
                    return System.Text.Encoding.UTF8.GetString(data);
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Takes the first Ethernet adapter that is up; Wi-Fi adapters are not counted. It returns
        /// an empty string when there is none. PhysicalAddress.ToString gives hex digits with no
        /// separators.
        /// </summary>
        public static string FetchMacId()
        {
            string macAddresses = "";

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet && nic.OperationalStatus == OperationalStatus.Up)
                {
                    macAddresses = nic.GetPhysicalAddress().ToString();
                    break;
                }
            }

            return macAddresses;
        }

        /// <summary>
        /// Throws UnauthorizedAccessException when AppSetting is null or rid is null or empty. Any
        /// other exception, such as one from Convert.ToBoolean, makes it return an empty string.
        /// </summary>
        public static string GenerateIK(bool isOffline = false)
        {
            try
            {
                var rid = "";

                if (RALNONIA.SqliteConnection.AppSetting is null ||
                   (RALNONIA.SqliteConnection.AppSetting.rid is null && !isOffline &&
                    Convert.ToBoolean(RALNONIA.SqliteConnection.AppSetting.store_session)))
                {
                    throw new UnauthorizedAccessException();
                }
                else if ((isOffline && RALNONIA.SqliteConnection.AppSetting is null) ||
                      string.IsNullOrEmpty(RALNONIA.SqliteConnection.AppSetting.rid))
                {
                    //rid not generated
                    throw new UnauthorizedAccessException();
                }
                else
                {
                    rid = RALNONIA.SqliteConnection.AppSetting.rid;
                }

                var userName = Environment.UserName;

                // rid "r1", user "user1" and a SecretStore of "s" give "r1user1s".
                return rid + userName + PtViewer.App.SecretStore;
            }
            catch (UnauthorizedAccessException UnAuthorizedEx)
            {
                throw UnAuthorizedEx;
            }
            catch
            {
                ;
            }

            return "";
        }

        /// <summary>
        /// GET DATETIME FROM MILLISECONDS
        /// </summary>
        /// <param name="Created"></param>
        /// <returns></returns>
        public static DateTime GetDateTimeFromCreated(long Created)
        {
            //Step : 1 ==>> Set Date = 1 January 1970 0hr 0min 0sec. 
            DateTime PrevDate = new DateTime(1970, 01, 01, 0, 0, 0, DateTimeKind.Utc);
            //Step : 2 ==>> Add Previous Milliseconds ..
            return PrevDate.AddMilliseconds(Created).ToLocalTime();
        }

        /// <summary>
        /// COMBINE BYTE ARRAY
        /// </summary>
        public static byte[] CombineByteArray(byte[] first, byte[] second)
        {
            // Allocate the required bytes
            byte[] result = new byte[first.Length + second.Length];

            // Copy the data
            System.Buffer.BlockCopy(first, 0, result, 0, first.Length);
            // The second array starts at offset first.Length: 3 bytes plus 2 bytes give a 5-byte
            // array with the second array at index 3.
            System.Buffer.BlockCopy(second, 0, result, first.Length, second.Length);

            // Return the result
            return result;
        }
    }
}
