/*
 * Encrypts and decrypts byte arrays and whole files with AES under the caller's key. Encryption
 * draws a fresh IV, encrypts, and appends a tag computed over the IV and the ciphertext.
 * Decryption checks the length, then recomputes and compares the tag before any AES work, and
 * decrypts only the bytes after the IV. The file overloads read the whole input into memory and
 * write the whole result, wrapping the byte-array methods.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace TalreRa.Core
{
    /// <summary>
    /// AES-256 (CBC, PKCS7) with the 32-byte key given. The data is written as IV, ciphertext and
    /// an HMAC-SHA256 of both under the same key, so a wrong key is refused with a
    /// CryptographicException instead of giving garbage.
    /// </summary>
    public static class EncyptDecrypt
    {
        /// <summary>
        /// 16 is the AES block size, which is also the IV size; 32 is the length of an HMAC-SHA256
        /// output.
        /// </summary>
        const int IvLength = 16;
        const int TagLength = 32;

        public static byte[] AES_Encrypt(byte[] bytesToBeEncrypted, byte[] key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                // A new random IV on every call means that encrypting the same input twice gives
                // different output.
                aes.GenerateIV();
                byte[] cipher;
                using (var encryptor = aes.CreateEncryptor())
                {
                    cipher = encryptor.TransformFinalBlock(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
                }
                // Output layout worked through: 20 plaintext bytes pad to 32 ciphertext bytes, so
                // the result is 16 IV + 32 cipher + 32 tag = 80 bytes.
                var data = aes.IV.Concat(cipher).ToArray();
                using (var hmac = new HMACSHA256(key))
                {
                    return data.Concat(hmac.ComputeHash(data)).ToArray();
                }
            }
        }

        public static byte[] AES_Decrypt(byte[] bytesToBeDecrypted, byte[] key)
        {
            // This makes sure the split below leaves a whole 32-byte tag and a whole IV to read.
            if (bytesToBeDecrypted.Length < IvLength + TagLength)
                throw new CryptographicException("The data is too short to be encrypted data.");

            // This holds the IV plus the ciphertext; Skip(data.Length) then yields exactly the
            // stored tag.
            var data = bytesToBeDecrypted.Take(bytesToBeDecrypted.Length - TagLength).ToArray();
            using (var hmac = new HMACSHA256(key))
            {
                // Because the tag is checked before decrypting, a wrong key or a changed byte
                // fails here rather than as a padding error or as garbage plaintext.
                if (!hmac.ComputeHash(data).SequenceEqual(bytesToBeDecrypted.Skip(data.Length)))
                    throw new CryptographicException("The key does not fit the data.");
            }

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = data.Take(IvLength).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, IvLength, data.Length - IvLength);
                }
            }
        }

        public static void AES_Encrypt(string inputFile, string outputFile, byte[] key)
        {
            // The argument is evaluated before the output file is opened, so a failed decryption
            // leaves an existing output file untouched.
            File.WriteAllBytes(outputFile, AES_Encrypt(File.ReadAllBytes(inputFile), key));
        }

        public static void AES_Decrypt(string inputFile, string outputFile, byte[] key)
        {
            File.WriteAllBytes(outputFile, AES_Decrypt(File.ReadAllBytes(inputFile), key));
        }
    }
}
