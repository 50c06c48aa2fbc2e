/*
 * Drives the MSI custom actions and the shared installer helpers, reached through an extern alias,
 * with a Session built over a StringWriter so both the session log and the setup log can be
 * inspected. Each test checks the ActionResult together with its side effects: flags under the MSI
 * registry path, file association keys under HKCR, shell icon overlay identifiers and files in the
 * install folder. The constructor clears the overlay identifier key, so no overlay test sees
 * entries another test left behind. Private RegAsmWrapper is tested through reflection to pin down
 * which parameters may reach RegAsm.
 */
extern alias customaction;
using System;
using System.IO;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;
using PT_CustomActions = customaction::iDGARDCustomAction.PT_CustomActions;
using Shared = customaction::PT_Installer_Shared;

namespace PT.Tests
{
    public class CustomActionTests : TestEnvironment
    {
        /// <summary>
        /// Registry key whose subkeys name the shell icon overlay handlers; the overlay test checks
        /// which of them unregistering removes.
        /// </summary>
        const string OverlayIdentifiers = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers";
        readonly StringWriter sessionLog = new StringWriter();
        readonly Session session;

        public CustomActionTests()
        {
            session = new Session(sessionLog);
            // Passing false keeps the delete from throwing when the key is absent.
            Registry.LocalMachine.DeleteSubKeyTree(OverlayIdentifiers, false);
        }

        /// <summary>
        /// Gives null when the MSI key does not exist yet, instead of throwing.
        /// </summary>
        static string MsiValue(string name) => (string)Registry.LocalMachine.OpenSubKey(Shared.PT_Installer_WinRegistry.MSIRegistryPath)?.GetValue(name);

        [Fact]
        public void LogSessionAndEnvironment_WritesTheSessionDetailsToBothLogs()
        {
            session["ProductName"] = "SelvaVo";
            session["ProductCode"] = "{C0DE}";
            session["APPDIR"] = "/opt/selvavo";
            // Admin mode set to true must appear as "InstallRunMode Admin: True" in both logs.
            session.SetMode(InstallRunMode.Admin, true);

            Assert.Equal(ActionResult.Success, PT_CustomActions.LogSessionAndEnvironmentCustomAction(session));

            foreach (var log in new[] { sessionLog.ToString(), ReadSetupLog() })
            {
                Assert.Contains("InstallRunMode Admin: True", log);
                Assert.Contains("SelvaVo {C0DE}", log);
                Assert.Contains("InstallPath: /opt/selvavo", log);
                Assert.Contains(Environment.OSVersion.ToString(), log);
            }
        }

        [Fact]
        public void CheckPTInstallOrNot_LogsWhatTheRegistryAndTheProgramFolderHold()
        {
            // With nothing in the registry the check still succeeds; it only logs that the version
            // and location are missing and that the program folder was not found.
            Assert.Equal(ActionResult.Success, PT_CustomActions.CheckPTInstallOrNot(session));
            Assert.Contains("No PT Version found!", ReadSetupLog());
            Assert.Contains("No PT InstalledLocation found!", ReadSetupLog());
            Assert.Contains("CheckViaProgramsFolder: False", sessionLog.ToString());

            var install = MakeInstallFolder();
            // An empty SELVAVO.exe is enough for the existence check to report it as found.
            File.WriteAllText(Path.Combine(install, "SELVAVO.exe"), "");
            Shared.PT_Installer_WinRegistry.SetProductRegistry("Version", "5.5.10");

            Assert.Equal(ActionResult.Success, PT_CustomActions.CheckPTInstallOrNot(session));
            Assert.Contains("Current PT Version is : 5.5.10", ReadSetupLog());
            Assert.Contains("Current PT InstalledLocation is : " + install, ReadSetupLog());
            Assert.Contains("PT path to check: " + Path.Combine(install, "SELVAVO.exe") + " [found]", ReadSetupLog());
            Assert.Contains("CheckViaProgramsFolder: True", sessionLog.ToString());
        }

        [Fact]
        public void DeleteExistingFilesInsideProgramFolder_DeletesTheSQLiteInteropAndLogsAMissingOne()
        {
            var interop = Path.Combine(Scratch, "SQLite.Interop.dll");
            File.WriteAllText(interop, "");
            // The deferred action reads the install folder from CustomActionData under CA_APPDIR.
            session.CustomActionData["CA_APPDIR"] = Scratch;

            Assert.Equal(ActionResult.Success, PT_CustomActions.DeleteExistingFilesInsideProgramFolder(session));
            Assert.False(File.Exists(interop));
            Assert.Contains($"File '{interop}' exists.", ReadSetupLog());

            // A second run, with the file already gone, still succeeds and logs it as not found.
            Assert.Equal(ActionResult.Success, PT_CustomActions.DeleteExistingFilesInsideProgramFolder(session));
            Assert.Contains($"File '{interop}' not found.", ReadSetupLog());
        }

        [Fact]
        public void AnActionWhoseBodyThrowsReturnsFailureAndLogsIt()
        {
            // Without CA_APPDIR the deferred action finds no CustomActionData to read.
            Assert.Equal(ActionResult.Failure, PT_CustomActions.DeleteExistingFilesInsideProgramFolder(session));
            // Without CA_APPDIR the body throws; the action returns Failure and logs the error,
            // and still writes its "done" line.
            Assert.Contains("Error: Delete existing files inside ProgramFolder - [ActionResult:FAILURE]", ReadSetupLog());
            Assert.Contains("Delete existing files inside ProgramFolder - done.", ReadSetupLog());
        }

        [Fact]
        public void RegisterAndUnregisterIconOverlay_RunRegAsmAndSetTheFeatureFlag()
        {
            var install = MakeInstallFolder();
            var identifiers = Registry.LocalMachine.CreateSubKey(OverlayIdentifiers);
            // The identifiers differ in leading quote and spaces; after unregistering only
            // OtherProduct is left, so both overlay entries are removed while the other product's
            // key stays.
            identifiers.CreateSubKey("\"01IDGARDBlocked");
            identifiers.CreateSubKey("   \"05SecureBoxOwnerSynced");
            identifiers.CreateSubKey("OtherProduct");

            Assert.Equal(ActionResult.Success, PT_CustomActions.RegisterIconOverlay(session));
            // Successful registration sets the icon overlay feature flag to "1" under the MSI
            // registry path.
            Assert.Equal("1", MsiValue("MsiFeatureIconOverlay"));
            var log = ReadSetupLog();
            Assert.Contains("Types registered successfully with codebase: " + Path.Combine(install, "01SecureBoxBlocked.dll"), log);
            Assert.Contains("Type library exported: " + Path.Combine(install, "01SecureBoxBlocked.tlb"), log);
            // Explorer cannot be started again here: the failure is logged and the action succeeds.
            Assert.Contains("KillWindowsExplorer", log);
            Assert.Contains("System.ComponentModel.Win32Exception", log);

            Assert.Equal(ActionResult.Success, PT_CustomActions.UnregisterIconOverlay(session));
            Assert.Equal("0", MsiValue("MsiFeatureIconOverlay"));
            Assert.Contains("Types un-registered successfully: " + Path.Combine(install, "05SecureBoxOwnerSynced.dll"), ReadSetupLog());
            // Names are lowercased before comparing, so the check does not depend on how the key
            // name's case is reported.
            Assert.Equal(new[] { "otherproduct" }, Array.ConvertAll(Registry.LocalMachine.OpenSubKey(OverlayIdentifiers).GetSubKeyNames(), n => n.ToLowerInvariant()));

            // An overlay that RegAsm cannot register fails the action and leaves the flag unset.
            File.Delete(Path.Combine(install, "03SecureBoxNotOwnerLocked.dll"));
            // Registration fails for the missing DLL, and the flag keeps the "0" that
            // unregistering set.
            Assert.Equal(ActionResult.Failure, PT_CustomActions.RegisterIconOverlay(session));
            Assert.Equal("0", MsiValue("MsiFeatureIconOverlay"));
        }

        [Fact]
        public void CreateFileAssociation_PointsAtTheViewerAndLeavesAnExistingOneAlone()
        {
            var install = MakeInstallFolder();

            Assert.Equal(ActionResult.Success, PT_CustomActions.CreateFileAssociation(session));
            // Both the viewer path and %1 are quoted, so paths with spaces reach the viewer as
            // single arguments.
            Assert.Equal("\"" + Path.Combine(install, "TalreRa.exe") + "\" \"%1\"", Registry.ClassesRoot.OpenSubKey(@"IDGARDFile\shell\open\command").GetValue(""));
            Assert.Equal(Path.Combine(install, "AppIcon.ico"), Registry.ClassesRoot.OpenSubKey(@"IDGARDFile\DefaultIcon").GetValue(""));
            Assert.Equal("1", MsiValue("MsiFeatureTalreRa"));

            // A command already pointing at another program is left as it is on the next run.
            Registry.ClassesRoot.CreateSubKey(@"IDGARDFile\shell\open\command").SetValue("", "other.exe");
            Assert.Equal(ActionResult.Success, PT_CustomActions.CreateFileAssociation(session));
            Assert.Equal("other.exe", Registry.ClassesRoot.OpenSubKey(@"IDGARDFile\shell\open\command").GetValue(""));

            // Removing the association deletes both the .idgard extension and the IDGARDFile type
            // and resets the feature flag to "0".
            Shared.PT_Installer_TalreRa.DeleteFileExtensions();
            Assert.Null(Registry.ClassesRoot.OpenSubKey(".idgard"));
            Assert.Null(Registry.ClassesRoot.OpenSubKey("IDGARDFile"));
            Assert.Equal("0", MsiValue("MsiFeatureTalreRa"));
            // Removing it again, with the extension now owned by another program, keeps that one.
            Registry.ClassesRoot.CreateSubKey(".idgard").SetValue("", "OtherFile");
            Shared.PT_Installer_TalreRa.DeleteFileExtensions();
            Assert.Equal("OtherFile", Registry.ClassesRoot.OpenSubKey(".idgard").GetValue(""));
        }

        [Fact]
        public void RegistryLookup_PrefersTheUserThenTheMachineThenWow6432Node()
        {
            // With no key anywhere the lookup returns an empty string, not null.
            Assert.Equal(string.Empty, Shared.PT_Installer_WinRegistry.GetVersionFromRegistry());

            // Each step adds a source of higher priority and its value wins: 1.0 from WOW6432Node,
            // then 2.0 from the machine MSI key, then 3.0 from the user key.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\LORRATO\SecureBoxSync").SetValue("Version", "1.0");
            Assert.Equal("1.0", Shared.PT_Installer_WinRegistry.GetVersionFromRegistry());

            Registry.LocalMachine.CreateSubKey(Shared.PT_Installer_WinRegistry.MSIRegistryPath).SetValue("Version", "2.0");
            Assert.Equal("2.0", Shared.PT_Installer_WinRegistry.GetVersionFromRegistry());

            Registry.CurrentUser.CreateSubKey(Shared.PT_Installer_WinRegistry.MSIRegistryPath).SetValue("Version", "3.0");
            Assert.Equal("3.0", Shared.PT_Installer_WinRegistry.GetVersionFromRegistry());
            // Removes the WOW6432Node key this test created; false avoids an exception if it is
            // already gone.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WOW6432Node", false);
        }

        [Fact]
        public void InstalledLocation_FallsBackToTheProgramFoldersOnlyWhenTheRegisteredOneIsMissing()
        {
            var install = MakeInstallFolder();
            var messages = new System.Collections.Generic.List<string>();

            // An existing registered folder is returned as is and no message is reported.
            Assert.Equal(install, Shared.PT_Installer_Helper.GetInstalledLocationWithFallback(messages.Add));
            Assert.Empty(messages);

            Directory.Delete(install, true);
            // No program folder holds the product here either, so the registered value is kept.
            Assert.Equal(install, Shared.PT_Installer_Helper.GetInstalledLocationWithFallback(messages.Add));
            // The fallback is still announced through the callback even though the registered
            // value is kept in the end.
            Assert.Contains("No installedLocation in registry found, FALLBACK to PogramFolder(s)", messages);
        }

        [Theory]
        [InlineData("/codebase", true)]
        [InlineData("/unregister", true)]
        [InlineData("/tlb", false)]
        [InlineData("/codebase /silent", false)]
        public void OnlyCodebaseAndUnregisterReachRegAsm(string parameter, bool allowed)
        {
            var install = MakeInstallFolder();
            // RegAsmWrapper is private and static, so it is reached by reflection; the two
            // trailing nulls in the argument array are filled in by the call.
            var wrapper = typeof(Shared.PT_Installer_ShellOverlays).GetMethod("RegAsmWrapper", BindingFlags.NonPublic | BindingFlags.Static);
            var arguments = new object[] { install, "01SecureBoxBlocked", parameter, null, null };

            // Reflection wraps the method's exception in TargetInvocationException, which is why
            // the type check looks at InnerException.
            var error = Record.Exception(() => wrapper.Invoke(null, arguments));

            // "/codebase /silent" is rejected although it starts with "/codebase", so the whole
            // parameter text must be one of the two allowed values.
            Assert.Equal(allowed, error == null);
            if (allowed)
                Assert.Contains("01SecureBoxBlocked.dll", (string)arguments[3]);
            else
                Assert.IsType<ArgumentOutOfRangeException>(error.InnerException);
        }
    }
}
