/*
 * Tests the post-installation steps. These are file association and overlay registration through
 * PostInstallation.Main, reading installer values from the registry or a silent-install ini,
 * copying the database and ini, saving preferences on fresh, silent and update runs,
 * version-specific steps, and the ini reader and writer. Each test sets up state through the
 * TestEnvironment helpers, the registry and the static PT_Installer_Constants. It then checks the
 * registry, the user database through SQL queries, the installed Config.ini, or the setup log.
 * Several tests need CopyDBFile to run before SaveUserPreference.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using AfterInstalltionProcess;
using AfterInstalltionProcess.Core;
using Microsoft.Win32;
using PT_Installer_Shared;
using Xunit;

namespace PT.Tests
{
    public class AfterInstallationTests : TestEnvironment
    {
        /// <summary>
        /// This is the user's copy of the database, which the tests compare with the install
        /// folder's copy or query directly.
        /// </summary>
        static readonly string UserDatabase = Path.Combine(PT_Installer_StorageLocation.GetDataFilePath(), "Idgard.sqlite");

        /// <summary>
        /// This reads a value under the product key in HKLM and gives null when the key is missing.
        /// </summary>
        static string MsiValue(string name)
        {
            return (string)Registry.LocalMachine.OpenSubKey(PT_Installer_WinRegistry.MSIRegistryPath)?.GetValue(name);
        }

        [Fact]
        public void Main_AssociatesTheViewerAndRegistersTheOverlaysOnce()
        {
            var install = MakeInstallFolder();

            Assert.Equal(0, PostInstallation.Main(new string[0]));

            // The chain checked runs from .idgard to the IDGARDFile ProgID to an open command that
            // quotes both the viewer path and %1.
            Assert.Equal("IDGARDFile", Registry.ClassesRoot.OpenSubKey(".idgard").GetValue(""));
            var progId = Registry.ClassesRoot.OpenSubKey("IDGARDFile");
            Assert.Equal("IDGARD Secured File", progId.GetValue(""));
            Assert.Equal("\"" + Path.Combine(install, "TalreRa.exe") + "\" \"%1\"", progId.OpenSubKey(@"shell\open\command").GetValue(""));
            Assert.Equal(Path.Combine(install, "AppIcon.ico"), progId.OpenSubKey("DefaultIcon").GetValue(""));
            Assert.Equal("1", MsiValue("MsiFeatureTalreRa"));
            Assert.Equal("1", MsiValue("MsiFeatureIconOverlay"));
            var log = ReadSetupLog();
            Assert.Contains("Successfully done of 'RegisterTalreRa'", log);
            Assert.Contains("Types registered successfully with codebase: " + Path.Combine(install, "05SecureBoxOwnerSynced.dll"), log);
            Assert.Contains("Icon overlay installed successfully", log);

            // A second run leaves the existing association as it is.
            Registry.ClassesRoot.CreateSubKey(@"IDGARDFile\DefaultIcon").SetValue("", "kept.ico");
            // On a second run the changed DefaultIcon must survive, so an existing association is
            // left alone.
            Assert.Equal(0, PostInstallation.Main(new string[0]));
            Assert.Equal("kept.ico", Registry.ClassesRoot.OpenSubKey(@"IDGARDFile\DefaultIcon").GetValue(""));
        }

        [Fact]
        public void Main_LogsARegAsmFailureForAMissingOverlayDll()
        {
            var install = MakeInstallFolder();
            // Without one DLL, RegAsm fails for that DLL only. The test checks that its stderr is
            // logged under the DLL's name and does not check Main's result.
            File.Delete(Path.Combine(install, "03SecureBoxNotOwnerLocked.dll"));

            PostInstallation.Main(new string[0]);

            Assert.Contains("Trace of StandardError 03SecureBoxNotOwnerLocked: RegAsm : error RA0000", ReadSetupLog());
        }

        /// <summary>
        /// The key is written under HKCU. The trailing backslashes on iDGARDPath are expected to be
        /// trimmed, giving C:\Data\Sync. SSOType SAML should make SAML true and SSO false, with
        /// SSOUrl landing in SAMLUrl.
        /// </summary>
        static RegistryKey ProductKey(string configPath)
        {
            var key = Registry.CurrentUser.CreateSubKey(PT_Installer_WinRegistry.MSIRegistryPath);
            key.SetValue("ConfigPath", configPath);
            key.SetValue("iDGARDPath", @"C:\Data\Sync\\");
            key.SetValue("MultiUser", "0");
            key.SetValue("SSOenable", "1");
            key.SetValue("SSOType", "SAML");
            key.SetValue("SSOUrl", "https://saml.local");
            return key;
        }

        [Theory]
        [InlineData("")]
        [InlineData("Default")]
        // A config folder without idgardconfig.ini also falls back to the registry values.
        [InlineData("/nonexistent/folder")]
        public void ReadMSIRegistryValue_TakesTheRegistryValuesWithoutASilentInstallIni(string configPath)
        {
            // Each ConfigPath case (empty, "Default" and a folder that does not exist) leads to
            // the registry values being used.
            ProductKey(configPath);

            PostInstallation.ReadMSIRegistryValue();

            Assert.Equal(@"C:\Data\Sync", PT_Installer_Constants.SelvaVoLocation);
            Assert.True(PT_Installer_Constants.MultiUser);
            Assert.True(PT_Installer_Constants.SSOEnabled);
            Assert.True(PT_Installer_Constants.SAML);
            Assert.False(PT_Installer_Constants.SSO);
            Assert.Equal("https://saml.local", PT_Installer_Constants.SAMLUrl);
            Assert.Equal("", PT_Installer_Constants.SSOUrl);
        }

        [Fact]
        public void ReadMSIRegistryValue_LogsWhatItCannotRead()
        {
            // Without SSOUrl the read fails inside. The message is logged rather than thrown, so
            // only the log is asserted.
            ProductKey("").DeleteValue("SSOUrl");

            PostInstallation.ReadMSIRegistryValue();

            Assert.Contains("Object reference not set to an instance of an object", ReadSetupLog());
        }

        /// <summary>
        /// This points ConfigPath at Scratch so the ini is read. DataDirectory is left empty,
        /// CheckCertificate holds a value that is not a bool, and the proxy section is appended by
        /// the caller.
        /// </summary>
        void WriteSilentInstallIni(string proxy)
        {
            File.WriteAllText(Path.Combine(Scratch, "idgardconfig.ini"),
                "[IDGARDGENERALSETTINGS]\nDataDirectory=\nMultipleUser=true\nSSOEnabled=true\nSSO=true\nSAML=false\n" +
                "SSOProxyHost=sso.local\nSAMLUrl=\nCheckCertificate=maybe\n[IDGARDPROXYSETTINGS]\n" + proxy);
            ProductKey(Scratch);
        }

        [Fact]
        public void ReadMSIRegistryValue_TakesTheSilentInstallIni()
        {
            WriteSilentInstallIni("EnableProxy=true\n");

            PostInstallation.ReadMSIRegistryValue();

            // An empty DataDirectory resolves to the profile folder plus \IDGARD, and SSOProxyHost
            // becomes SSOUrl.
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\IDGARD", PT_Installer_Constants.SelvaVoLocation);
            Assert.True(PT_Installer_Constants.MultiUser);
            Assert.True(PT_Installer_Constants.SSO);
            Assert.False(PT_Installer_Constants.SAML);
            Assert.Equal("sso.local", PT_Installer_Constants.SSOUrl);
            // An unreadable certificate flag keeps its value and the proxy flag is still read.
            Assert.False(PT_Installer_Constants.CheckCertificate);
            Assert.True(PT_Installer_Constants.EnableProxy);
        }

        [Fact]
        public async Task CopyDBFileAndCopyIniFile_CopyFromTheInstallFolderButKeepTheUsersFiles()
        {
            var install = MakeInstallFolder();
            var userIni = Path.Combine(PT_Installer_StorageLocation.GetDataFilePath(), "Config.ini");
            // A Config.ini the user already has must survive CopyIniFile, while the database must
            // equal the install folder's copy byte for byte.
            File.WriteAllText(userIni, "[kept]");

            await PostInstallation.CopyDBFile();
            await PostInstallation.CopyIniFile();

            Assert.Equal(File.ReadAllBytes(Path.Combine(install, "DataFile", "Idgard.sqlite")), File.ReadAllBytes(UserDatabase));
            Assert.Equal("[kept]", File.ReadAllText(userIni));
        }

        [Fact]
        public async Task SaveUserPreference_OnAFreshInstallWritesTheDatabaseAndTheInstalledIni()
        {
            var install = MakeInstallFolder();
            await PostInstallation.CopyDBFile();
            // A path containing a single quote must reach both the database and the ini unchanged.
            PT_Installer_Constants.SelvaVoLocation = "/data/O'Brien";
            PT_Installer_Constants.MultiUser = true;

            await SaveUserPreferenceUpToTheSystemProfileCheck();

            Assert.Equal("/data/O'Brien", Query(UserDatabase, "SELECT data_directory FROM App_Settings"));
            Assert.Equal(true, Query(UserDatabase, "SELECT multiple_account FROM App_Settings"));
            var ini = new IniFile(Path.Combine(install, "DataFile", "Config.ini"));
            Assert.Equal("/data/O'Brien", ini.ReadValue("IDGARDGENERALSETTINGS", "DataDirectory"));
            Assert.Equal("True", ini.ReadValue("IDGARDGENERALSETTINGS", "MultipleUser"));
            Assert.Equal("true", ini.ReadValue("IDGARDGENERALSETTINGS", "CustomPath"));
            // Without proxy settings a fresh install writes no Proxy_Settings row.
            Assert.Equal(0L, Query(UserDatabase, "SELECT count(*) FROM Proxy_Settings"));
        }

        /// <summary>
        /// On a fresh install SavePreferencesToINIFile ends with a check under Environment.SystemDirectory,
        /// which is empty under Mono: the step throws there, after the database and the ini are written.
        /// </summary>
        static async Task SaveUserPreferenceUpToTheSystemProfileCheck()
        {
            // Only ArgumentException is swallowed; any other exception still fails the test.
            try
            {
                await PostInstallation.SaveUserPreference();
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>A backup of the user's database, which makes the run an update.</summary>
        static void MakeUserBackup(string dataDirectory)
        {
            // The backup layout is the backup root, then the profile folder's name, then the
            // database service's GUID, then DataFile/Idgard.sqlite. A Config.ini at the root names
            // the old data directory.
            var backup = Path.Combine(PT_Installer_StorageLocation.GetBackupPath(),
                Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)),
                PT_Installer_StorageLocation.AssemblyGuidOfDatabaseService, "DataFile", "Idgard.sqlite");
            MakeDatabase(backup, UserSettingsTables);
            File.WriteAllText(Path.Combine(PT_Installer_StorageLocation.GetBackupPath(), "Config.ini"), "[IDGARDGENERALSETTINGS]\nDataDirectory=" + dataDirectory + "\n");
        }

        [Theory]
        [InlineData("PasswordRequired=true\n", true)]
        // Without the entry the proxy is stored as needing no password.
        [InlineData("", false)]
        public async Task SaveUserPreference_OnASilentInstallWithAProxyStoresTheProxy(string passwordRequired, bool stored)
        {
            var install = MakeInstallFolder();
            await PostInstallation.CopyDBFile();
            // An update whose data directory changed: the user's files are copied again from the
            // install folder, the settings written and the backup dropped before the proxy step.
            MakeUserBackup("/old");
            WriteSilentInstallIni("EnableProxy=true\nProxyServer=proxy.local\nProxyPort=3128\n" + passwordRequired + "Username=ann\nPassword=secret\n");
            // This loads the ini values into PT_Installer_Constants, which SaveUserPreference then
            // writes to the database, so it must come first.
            PostInstallation.ReadMSIRegistryValue();

            await PostInstallation.SaveUserPreference();

            Assert.Equal("proxy.local", Query(UserDatabase, "SELECT proxy_address FROM Proxy_Settings WHERE id = 1"));
            Assert.Equal("3128", Query(UserDatabase, "SELECT proxy_port FROM Proxy_Settings WHERE id = 1"));
            Assert.Equal(true, Query(UserDatabase, "SELECT is_proxy_attached FROM Proxy_Settings WHERE id = 1"));
            Assert.Equal(stored, Query(UserDatabase, "SELECT is_proxy_password_required FROM Proxy_Settings WHERE id = 1"));
            var ini = new IniFile(Path.Combine(install, "DataFile", "Config.ini"));
            Assert.Equal("proxy.local", ini.ReadValue("IDGARDPROXYSETTINGS", "ProxyServer"));
            Assert.Equal("secret", ini.ReadValue("IDGARDPROXYSETTINGS", "Password"));
            Assert.Equal("True", ini.ReadValue("IDGARDPROXYSETTINGS", "EnableProxy"));
            Assert.Equal(true, Query(UserDatabase, "SELECT singlesignon FROM App_Settings"));
            // After the run the temp backup folder no longer exists.
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "IDGARDBACKUP")));
        }

        [Fact]
        public async Task SaveUserPreference_OnAnUpdateWithTheSameDataDirectoryKeepsTheDatabaseAndDropsTheBackup()
        {
            MakeInstallFolder();
            await PostInstallation.CopyDBFile();
            MakeUserBackup("/data");
            // "/DATA" against the backup's "/data" counts as the same directory, so the database
            // is not rewritten and data_directory stays NULL.
            PT_Installer_Constants.SelvaVoLocation = "/DATA";

            await PostInstallation.SaveUserPreference();

            Assert.Equal(DBNull.Value, Query(UserDatabase, "SELECT data_directory FROM App_Settings"));
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "IDGARDBACKUP")));
        }

        /// <summary>
        /// Worked cases: at 5.2.145 an SSO of "true" rewrites SSOEnabled to "True" and clears
        /// SAMLUrl, and a missing SSO gives "False". At 5.2.146 the ini is left as it is.
        /// </summary>
        [Theory]
        // Below 5.2.146 the SSO flags of the installed ini are rewritten; a missing SSO entry counts as false.
        [InlineData("5.2.145", "true", "True")]
        [InlineData("5.2.145", "", "False")]
        [InlineData("5.2.146", "true", "")]
        public async Task PerformVersionSpecificTask_RunsOnlyTheStepsAboveTheInstalledVersion(string installed, string sso, string ssoEnabled)
        {
            var install = MakeInstallFolder();
            var ini = new IniFile(Path.Combine(install, "DataFile", "Config.ini"));
            ini.WriteValue("IDGARDGENERALSETTINGS", "SSO", sso);
            ini.WriteValue("IDGARDGENERALSETTINGS", "SSOEnabled", "");
            ini.WriteValue("IDGARDGENERALSETTINGS", "SAMLUrl", "https://saml.local");
            PT_Installer_Constants.InstalledVersion = installed;

            await Utilities.PerformVersionSpecificTask(install);

            Assert.Equal(ssoEnabled, ini.ReadValue("IDGARDGENERALSETTINGS", "SSOEnabled"));
            // SAMLUrl is cleared exactly when SSOEnabled was rewritten.
            Assert.Equal(ssoEnabled == "" ? "https://saml.local" : "", ini.ReadValue("IDGARDGENERALSETTINGS", "SAMLUrl"));
            Assert.Contains("Perform version specific task completed...", ReadSetupLog());
        }

        [Fact]
        public async Task PerformVersionSpecificTask_LogsAStepThatFails()
        {
            // 5.2.145 triggers the ini step, which fails without a product key. The error is
            // logged, and the task still completes.
            PT_Installer_Constants.InstalledVersion = "5.2.145";

            // No product key names the install folder.
            await Utilities.PerformVersionSpecificTask("/nonexistent");

            Assert.Contains("Object reference not set to an instance of an object", ReadSetupLog());
        }

        [Fact]
        public async Task PerformVersionSpecificTask_BelowTheOverlayThresholdRegistersTheOverlaysAgain()
        {
            var install = MakeInstallFolder();
            // 5.2.137 is below the overlay threshold, so the overlays are uninstalled and then
            // installed again.
            PT_Installer_Constants.InstalledVersion = "5.2.137";

            await Utilities.PerformVersionSpecificTask(install);

            var log = ReadSetupLog();
            Assert.Contains("Icon overlay Uninstalled successfully", log);
            Assert.Contains("Icon overlay installed successfully", log);
            Assert.Equal("1", MsiValue("MsiFeatureIconOverlay"));
        }

        [Fact]
        public void SetUserPreferences_RunsTheStatementOnTheUserDatabaseAndIgnoresAMissingOne()
        {
            // With no database this call neither throws nor creates the file.
            DBOperation.SetUserPreferences("update App_Settings set sso_proxy = 'x'");
            Assert.False(File.Exists(UserDatabase));

            MakeDatabase(UserDatabase, UserSettingsTables);
            DBOperation.SetUserPreferences("update App_Settings set sso_proxy = 'x'");
            Assert.Equal("x", Query(UserDatabase, "SELECT sso_proxy FROM App_Settings"));
        }

        [Theory]
        [InlineData(true, "false")]
        [InlineData(false, "true")]
        public void SavePreferencesToINIFile_MarksOnlyTheProfileFolderAsTheDefaultPath(bool profileFolder, string customPath)
        {
            var install = MakeInstallFolder();
            // Only the profile folder plus \IDGARD counts as the default path, so CustomPath is
            // "false" for it and "true" for any other directory.
            var dataDirectory = profileFolder ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\IDGARD" : "/elsewhere";

            // Under Mono Environment.SystemDirectory is empty, so the closing SYSTEM-profile check
            // throws once every value is written.
            Record.Exception(() => DBOperation.SavePreferencesToINIFile(install, dataDirectory, "True", "False", "True", "", "https://saml.local", "False", "True"));

            var ini = new IniFile(Path.Combine(install, "DataFile", "Config.ini"));
            Assert.Equal(customPath, ini.ReadValue("IDGARDGENERALSETTINGS", "CustomPath"));
            Assert.Equal("https://saml.local", ini.ReadValue("IDGARDGENERALSETTINGS", "SAMLUrl"));
            Assert.Equal("false", ini.ReadValue("IDGARDPROXYSETTINGS", "EnableProxy"));
        }

        [Fact]
        public void IniFile_ReadsDefaultsAndWritesWithoutLosingOtherEntries()
        {
            // A missing file reads as "". Section names match ignoring case, so "a" updates "A".
            // New keys join their own section, and the file keeps sections in first-written order
            // with \n line endings.
            var path = Path.Combine(Scratch, "settings.ini");
            var ini = new IniFile(path);
            Assert.Equal("", ini.ReadValue("A", "x"));

            ini.WriteValue("A", "x", "1");
            ini.WriteValue("B", "y", "2");
            ini.WriteValue("a", "x", "3");
            ini.WriteValue("A", "z", "4");

            Assert.Equal("3", ini.ReadValue("A", "x"));
            Assert.Equal("2", ini.ReadValue("B", "y"));
            Assert.Equal("4", ini.ReadValue("A", "z"));
            Assert.Equal("", ini.ReadValue("B", "x"));
            Assert.Equal("[A]\nx=3\nz=4\n[B]\ny=2\n", File.ReadAllText(path));
        }
    }
}
