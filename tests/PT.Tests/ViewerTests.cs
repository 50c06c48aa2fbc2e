/*
 * Exercises the viewer's storage layer on disk: byte and file encryption round trips, the
 * save-back path that writes an encrypted box file and reopens it as a hidden plain copy,
 * offline-box matching by folder, and the two places an offline password is read from. The
 * constructor sets both parts of the key material, the encryption key and the client secret,
 * before each test. Tests that swap the client secret show that decryption then fails. Files go
 * under Scratch, and mappings and settings come from the TestEnvironment base.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DRABEVEX.Services;
using RALNONIA;
using SELVAVO.Core;
using TalreRa.Core;
using Xunit;

namespace PT.Tests
{
    /// <summary>
    /// The viewer's storage calls that run without a window, for files outside offline boxes (the
    /// offline branches read PtViewer.App, a WPF application class that Mono cannot load).
    /// </summary>
    public class ViewerTests : TestEnvironment
    {
        /// <summary>
        /// xUnit builds a fresh instance for every test, so each test starts from these two values
        /// even after another test replaced the client secret.
        /// </summary>
        public ViewerTests()
        {
            StorageUtilities.EncryptionKey = "rid-ann" + "ann" + "secret-store";
            DrabevexService.ClientSecret = Encoding.UTF8.GetBytes("client-token");
        }

        [Fact]
        public void BytesComeBackWithTheSameKeysAndAreRefusedWithAnother()
        {
            var data = Encoding.UTF8.GetBytes("the plan");
            var encrypted = StorageUtilities.AES_Encrypt(data);

            Assert.NotEqual(data, encrypted);
            Assert.Equal(data, StorageUtilities.AES_Decrypt(encrypted));

            // Only the client secret changes here, so the failure shows that it takes part in the
            // key alongside EncryptionKey.
            DrabevexService.ClientSecret = Encoding.UTF8.GetBytes("another-token");
            Assert.Throws<CryptographicException>(() => StorageUtilities.AES_Decrypt(encrypted));
        }

        [Fact]
        public void AnEditedCopyStoredBackOpensAgain()
        {
            // Save-back: the edited plain copy is encrypted into the box, then decrypted again
            // into the hidden "~(secure)" copy beside it.
            var box = Path.Combine(Scratch, "Room");
            Directory.CreateDirectory(box);
            var edited = Path.Combine(Scratch, "edited.docx");
            File.WriteAllText(edited, "edited text");

            StorageUtilities.StoreEncryptFile(edited, Path.Combine(box, "plan.docx.idgard")).Wait();
            var opened = StorageUtilities.DecryptFile(box, "plan.docx.idgard").Result;

            // The opened copy drops the ".idgard" ending and gains a "~(secure)" prefix, so
            // "plan.docx.idgard" becomes "~(secure)plan.docx".
            Assert.Equal(box + "\\~(secure)plan.docx", opened);
            Assert.Equal("edited text", File.ReadAllText(opened));
            // The box file itself must hold ciphertext, not the edited text.
            Assert.NotEqual("edited text", File.ReadAllText(Path.Combine(box, "plan.docx.idgard")));
        }

        [Fact]
        public void DecryptFileWithAnotherKeyThrowsAndLeavesNoCopy()
        {
            var box = Path.Combine(Scratch, "Room");
            Directory.CreateDirectory(box);
            File.WriteAllText(Path.Combine(Scratch, "plain.txt"), "text");
            StorageUtilities.AES_Encrypt(Path.Combine(Scratch, "plain.txt"), Path.Combine(box, "a.txt.idgard"), isSecureBox: true);
            DrabevexService.ClientSecret = Encoding.UTF8.GetBytes("another-token");

            // Wait wraps the task's failure in an AggregateException, which is why the check below
            // looks at InnerException.
            var error = Record.Exception(() => StorageUtilities.DecryptFile(box, "a.txt.idgard").Wait());

            Assert.IsType<CryptographicException>(error.InnerException);
            // A failed decryption must not leave a plain copy behind.
            Assert.False(File.Exists(box + "\\~(secure)a.txt"));
        }

        [Fact]
        public void IsBoxOfflineFollowsTheOfflineMappings()
        {
            AddMapping("b1", "Team", true, offline: true);
            AddMapping("b2", "Other", true);
            var team = Path.Combine(@"C:\Rooms", "Team");

            Assert.True(OfflineBoxes.IsBoxOffline(team + @"\plan.docx.idgard").Result);
            Assert.True(OfflineBoxes.IsBoxOffline(team).Result);
            // "Team2" starts with "Team" but is a different folder, so matching must respect the
            // folder boundary rather than a bare prefix.
            Assert.False(OfflineBoxes.IsBoxOffline(team + "2\\plan.docx.idgard").Result);
            Assert.False(OfflineBoxes.IsBoxOffline(Path.Combine(@"C:\Rooms", "Other") + @"\plan.docx.idgard").Result);
        }

        [Fact]
        public void TheLocalOfflinePasswordIsReadWithoutChangingTheSharedKey()
        {
            var key = StorageUtilities.EncryptionKey;
            // The local offline file is encrypted under a key built from the user name and machine
            // id, so the test writes it under that key and then puts the shared key back.
            StorageUtilities.EncryptionKey = Environment.UserName + StorageUtilities.FetchMacId();
            File.WriteAllBytes(PT_Installer_Shared.PT_Installer_StorageLocation.GetBinPath() + "offline", StorageUtilities.AES_Encrypt(Encoding.UTF8.GetBytes("offline-secret")));
            StorageUtilities.EncryptionKey = key;

            Assert.Equal("offline-secret", StorageUtilities.ReadOfflinePasswordLocal("offline"));
            // After the read, EncryptionKey must still hold the shared key.
            Assert.Equal(key, StorageUtilities.EncryptionKey);
        }

        [Fact]
        public void TheOfflinePasswordIsReadFromTheDatabase()
        {
            // With no setting stored yet, the password reads back as an empty string.
            Assert.Equal("", OfflineBoxes.ReadOfflinePassword());

            SqliteConnection.Set_UI_Settings(OfflineBoxes.OfflinePasswordSetting, "offline-secret");

            Assert.Equal("offline-secret", OfflineBoxes.ReadOfflinePassword());
        }
    }
}
