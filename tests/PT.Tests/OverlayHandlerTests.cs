/*
 * Drives the shell overlay handlers through IShellIconOverlayIdentifier, as Explorer does, against
 * rows each test writes to the scratch database. Each handler type shows its overlay for one kind
 * of stored state: blocked, syncing, locked by a member or by the owner, or synced. Two registry
 * flags, the installer's feature value and the user's setting, decide whether a handler's own
 * check is consulted at all. RecordingHandler shows that check being skipped and that an exception
 * inside it hides the overlay. The last tests read the registration name and priority attributes
 * and SharpShell's logging key.
 */
using System;
using System.IO;
using Microsoft.Win32;
using MyIconOverlayHandlers;
using MyIconOverlayHandlersBase;
using PT_Installer_Shared;
using RALNONIA;
using SharpShell.Interop;
using Xunit;

namespace PT.Tests
{
    public class OverlayHandlerTests : TestEnvironment
    {
        readonly string room;

        public OverlayHandlerTests()
        {
            // Each test gets its own room folder inside the scratch folder.
            room = Path.Combine(Scratch, "Room");
            Directory.CreateDirectory(room);
            // Both flags start on, so every test below asks its handler unless it changes them.
            SetFlags("1", "1");
        }

        public override void Dispose()
        {
            // The base cleanup does not remove this key, so the key written by the logging test is
            // deleted here before the scratch folder goes.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\SharpShell", false);
            base.Dispose();
        }

        static void SetFlags(string msiFeature, string userSetting)
        {
            PT_Installer_WinRegistry.SetMSIRegistry(PT_Installer_WinRegistry.regKeyMsiFeatureIconOverlay, msiFeature);
            PT_Installer_WinRegistry.SetProductRegistry(PT_Installer_WinRegistry.regKeyIconOverlayEnabled, userSetting);
        }

        /// <summary>Asks the handler as Explorer does.</summary>
        static bool Shows(MyIconOverlayHandlerBase handler, string path)
        {
            // IsMemberOf returns 0 (S_OK) to show the overlay; any other result means it is not
            // shown.
            return ((IShellIconOverlayIdentifier)handler).IsMemberOf(path, FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL) == 0;
        }

        string File_(string name)
        {
            // The file gets its own name as content. It has to exist because the owner checks read
            // its last write time.
            var path = Path.Combine(room, name);
            File.WriteAllText(path, name);
            return path;
        }

        [Fact]
        public void Blocked_ShowsOnABlockedPathOnly()
        {
            SqliteConnection.Add_BlockedList("1", "box-1", "box-1", "a.txt", Path.Combine(room, "a.txt"), false);

            Assert.True(Shows(new SecureBoxBlocked(), Path.Combine(room, "a.txt")));
            Assert.False(Shows(new SecureBoxBlocked(), Path.Combine(room, "b.txt")));
        }

        [Fact]
        public void Syncing_ShowsOnASyncingPathOnly()
        {
            SqliteConnection.Insert_Syncing_InfoByDirPath(new[] { Path.Combine(room, "a.txt") });

            Assert.True(Shows(new SecureBoxSyncing(), Path.Combine(room, "a.txt")));
            Assert.False(Shows(new SecureBoxSyncing(), Path.Combine(room, "b.txt")));
        }

        [Fact]
        public void NotOwnerLockedAndOwnerLocked_ShowOnTheirOwnLocks()
        {
            var byMember = File_("member.txt");
            var byOwner = File_("owner.txt");
            // The path doubles as the row ID to keep IDs unique, and the local time equals the
            // write time, so only the lock value differs between the two rows.
            AddBox(byMember, byMember, "2", localtime: File.GetLastWriteTime(byMember));
            AddBox(byOwner, byOwner, "1", localtime: File.GetLastWriteTime(byOwner));

            Assert.True(Shows(new SecureBoxNotOwnerLocked(), byMember));
            Assert.False(Shows(new SecureBoxNotOwnerLocked(), byOwner));
            Assert.True(Shows(new SecureBoxOwnerLocked(), byOwner));
            Assert.False(Shows(new SecureBoxOwnerLocked(), byMember));
        }

        [Fact]
        public void OwnerSynced_ShowsOnASyncedFolderOrUnchangedFile()
        {
            var file = File_("plan.txt");
            AddBox(room, room, isfolder: true);
            AddBox(file, file, localtime: File.GetLastWriteTime(file));

            Assert.True(Shows(new SecureBoxOwnerSynced(), room));
            Assert.True(Shows(new SecureBoxOwnerSynced(), file));
            // Moving the write time an hour ahead makes it differ from the stored local time, so
            // the file no longer counts as synced.
            File.SetLastWriteTime(file, DateTime.Now.AddHours(1));
            Assert.False(Shows(new SecureBoxOwnerSynced(), file));
            // A file on disk with no row does not show the overlay.
            Assert.False(Shows(new SecureBoxOwnerSynced(), File_("other.txt")));
        }

        /// <summary>A handler that records whether it was asked and can fail.</summary>
        class RecordingHandler : MyIconOverlayHandlerBase
        {
            public bool Asked;
            public bool Throw;

            public override bool ShouldOverlayIconBeShown(string path, FILE_ATTRIBUTE attributes)
            {
                Asked = true;
                // A failure inside the check, used to show that the base class hides the overlay
                // instead of passing the exception to the caller.
                if (Throw) throw new InvalidOperationException("database unavailable");
                // Since the check always answers true, Shows matches Asked whenever the check
                // runs.
                return true;
            }
        }

        [Theory]
        [InlineData("1", "1", true)]
        [InlineData("0", "1", false)]
        [InlineData("1", "0", false)]
        [InlineData(null, "1", false)]
        public void HandlersAreAskedOnlyWhileBothOverlayFlagsAreOn(string msiFeature, string userSetting, bool asked)
        {
            // Only the row with both values "1" passes the gate. A "0" in either value, or an
            // unreadable feature value, skips the check entirely.
            SetFlags(msiFeature, userSetting);
            if (msiFeature == null)
            {
                // The feature flag unreadable: no value anywhere the reader looks.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\LORRATO", false);
            }
            var handler = new RecordingHandler();

            Assert.Equal(asked, Shows(handler, room));
            Assert.Equal(asked, handler.Asked);
        }

        [Fact]
        public void AnErrorInsideAHandlersCheckHidesItsOverlay()
        {
            var handler = new RecordingHandler { Throw = true };

            // The exception is caught inside the handler call, so the overlay is simply not shown.
            Assert.False(Shows(handler, room));
            Assert.True(handler.Asked);
        }

        [Fact]
        public void HandlersRegisterUnderTheNamesTheUninstallRemovesWithPriority75()
        {
            // Reads the name SharpShell registers the handler under from its RegistrationName
            // attribute.
            var name = ((SharpShell.Attributes.RegistrationNameAttribute)Attribute.GetCustomAttribute(typeof(SecureBoxOwnerSynced), typeof(SharpShell.Attributes.RegistrationNameAttribute))).RegistrationName;
            ((IShellIconOverlayIdentifier)new SecureBoxOwnerSynced()).GetPriority(out var priority);

            // The registered name begins with five spaces and a double quote, followed by the
            // numbered class name.
            Assert.Equal("     \"05SecureBoxOwnerSynced", name);
            Assert.Equal(75, priority);
        }

        [Fact]
        public void SharpShellLogConfiguration_ReadsTheSharpShellKey()
        {
            // Without the SharpShell key, no configuration object is returned.
            Assert.Null(SharpShellLogConfiguration.GetSharpShellLogConfiguration());

            var key = Registry.LocalMachine.CreateSubKey(@"Software\SharpShell");
            // An existing but empty key gives mode 0 and an empty path.
            var empty = SharpShellLogConfiguration.GetSharpShellLogConfiguration();
            Assert.Equal(0, empty.LoggingMode);
            Assert.Equal("", empty.LogPath);

            key.SetValue("LoggingMode", 1);
            key.SetValue("LogPath", "/var/log/sharpshell.log");
            var set = SharpShellLogConfiguration.GetSharpShellLogConfiguration();
            Assert.Equal(1, set.LoggingMode);
            Assert.Equal("/var/log/sharpshell.log", set.LogPath);
        }
    }
}
