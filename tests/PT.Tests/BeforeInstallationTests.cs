/*
 * Runs the PreInstallation program's static steps directly and checks what they leave behind in
 * the registry, the temp folder, the console, the setup log read through ReadSetupLog and a
 * backed-up SQLite database. The tests pass state between steps through the registry: SetRegistry
 * writes values such as Version and InstalledLocation, and CopyIniFileToTemp and ApplyPatch act on
 * what they find there. Main is checked end to end, while ReadIniFromTemp, CopyIniFileToTemp and
 * ApplyPatch are each checked with and without the backup or install folder they read from.
 */
extern alias before;
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;
using PreInstallation = before::BeforeInstallation.PreInstallation;

namespace PT.Tests
{
    public class BeforeInstallationTests : TestEnvironment
    {
        /// <summary>A user's database as CopyDBFileToTemp backs it up, under the user's profile folder name.</summary>
        static readonly string BackupDatabase = Path.Combine(Path.GetTempPath(), "IDGARDBACKUP",
            Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)),
            "{3C2CD56B-4E34-4219-B967-773BC956C93C}", "DataFile", "drabevex.sqlite");

        [Fact]
        public void Main_PrintsTheNoticeAndLogsStartSuccessAndEndWithTheVersionTable()
        {
            // Main's version table logs ProductName from this machine key, so the test seeds a
            // known value and the assertion on "Test OS" proves the table reads the registry.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion").SetValue("ProductName", "Test OS");
            var console = new StringWriter();
            var stdout = Console.Out;
            // Console output is captured to find the notice; the original writer is restored in
            // the finally block so a throwing Main cannot leave later output going into this
            // StringWriter.
            Console.SetOut(console);
            try
            {
                Assert.Equal(0, PreInstallation.Main(new string[0]));
            }
            finally
            {
                Console.SetOut(stdout);
            }

            Assert.Contains("Do not close this window", console.ToString());
            var log = ReadSetupLog();
            Assert.Contains("=== PreInstallation process started", log);
            Assert.Contains("# ProductName", log);
            Assert.Contains("Test OS", log);
            Assert.Contains("# SELVAVO", log);
            Assert.Contains("===BeforeInstallation process completed successfully===", log);
            Assert.Contains("=== PreInstallation process done", log);
        }

        [Fact]
        public async Task ReadIniFromTemp_CopiesTheBackedUpSettingsIntoTheRegistry()
        {
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "IDGARDBACKUP"));
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "IDGARDBACKUP", "Config.ini"),
                "[IDGARDGENERALSETTINGS]\nDataDirectory=/data/sync\nMultipleUser=TRUE\nSSO=no\nSSOProxyHost=sso.local\n");

            await PreInstallation.ReadIniFromTemp();

            // The INI values are reshaped on the way in: DataDirectory "/data/sync" gains a
            // trailing backslash, MultipleUser=TRUE becomes "1", and SSO=no becomes an empty
            // string.
            var key = Registry.CurrentUser.OpenSubKey(@"Software\LORRATO\SELVAVO");
            Assert.Equal("/data/sync\\", key.GetValue("drabevexPath"));
            Assert.Equal("1", key.GetValue("MultiUser"));
            Assert.Equal("", key.GetValue("SSOenable"));
            Assert.Equal("sso.local", key.GetValue("SSOUrl"));
        }

        [Fact]
        public async Task ReadIniFromTemp_WithoutABackupWritesNothing()
        {
            await PreInstallation.ReadIniFromTemp();

            // With no Config.ini in the backup folder the product key is not even created, not
            // merely left empty.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\LORRATO\SELVAVO"));
        }

        [Fact]
        public void SetRegistry_StoresTheValueAsText()
        {
            PreInstallation.SetRegistry("Version", new Version(5, 2, 0, 60));

            Assert.Equal("5.2.0.60", Registry.CurrentUser.OpenSubKey(@"Software\DRABEVEX").GetValue("Version"));
        }

        [Fact]
        public void CopyIniFileToTemp_CopiesTheInstalledConfigOnlyWhenALocationIsKnown()
        {
            var copy = Path.Combine(Path.GetTempPath(), "Config.ini");
            // Before any InstalledLocation is registered there is no source to copy from, so no
            // Config.ini appears in the temp folder.
            PreInstallation.CopyIniFileToTemp();
            Assert.False(File.Exists(copy));

            var install = MakeInstallFolder();
            PreInstallation.SetRegistry("InstalledLocation", install);
            PreInstallation.CopyIniFileToTemp();

            // The copy must match the DataFile\Config.ini under the registered install folder byte
            // for byte as text.
            Assert.Equal(File.ReadAllText(Path.Combine(install, "DataFile", "Config.ini")), File.ReadAllText(copy));
        }

        [Theory]
        // Older than every listed version: the patches start at index 0, the resource named "Patch".
        [InlineData("5.2.0.39", true, true)]
        // Only 5.2.0.68 is newer: patch 14 alone runs.
        [InlineData("5.2.0.67", false, true)]
        // At the last listed version nothing is left to apply.
        [InlineData("5.2.0.68", false, false)]
        public void ApplyPatch_StartsAtThePatchOfTheFirstNewerVersion(string installed, bool firstPatch, bool lastPatch)
        {
            // The database is placed where CopyDBFileToTemp would have backed it up, with the two
            // tables the first and last patches alter and a row that must survive them.
            MakeDatabase(BackupDatabase,
                "CREATE TABLE tbl_Exported_Files (ID INTEGER);" +
                "CREATE TABLE tbl_Overtimes (ID INTEGER PRIMARY KEY, Start_Time TEXT, End_Time TEXT, Satz_1 TEXT, Satz_2 TEXT, Days_Count INTEGER);" +
                "INSERT INTO tbl_Overtimes (ID, Start_Time, Days_Count) VALUES (7, '08:00', 3);");
            PreInstallation.SetRegistry("Version", installed);

            PreInstallation.ApplyPatch();

            // Each patch is detected by the column it adds; SQLite returns count(*) as a 64-bit
            // integer, hence the long expectations.
            Assert.Equal(firstPatch ? 1L : 0L, Query(BackupDatabase,
                "SELECT count(*) FROM pragma_table_info('tbl_Exported_Files') WHERE name = 'Result_File_2_Thumb_Hash'"));
            Assert.Equal(lastPatch ? 1L : 0L, Query(BackupDatabase,
                "SELECT count(*) FROM pragma_table_info('tbl_Overtimes') WHERE name = 'Match_Pass_To_Register'"));
            // The existing row's Start_Time is unchanged in every case, so patching keeps data
            // already in the table.
            Assert.Equal("08:00", Query(BackupDatabase, "SELECT Start_Time FROM tbl_Overtimes WHERE ID = 7"));
        }

        [Fact]
        public void ApplyPatch_WithoutABackedUpDatabaseChangesNothing()
        {
            PreInstallation.SetRegistry("Version", "5.2.0.39");

            PreInstallation.ApplyPatch();

            // ApplyPatch does not create a database file when none was backed up.
            Assert.False(File.Exists(BackupDatabase));
        }
    }
}
