/*
 * Installs and removes the shell icon overlay handlers by running RegAsm against five overlay
 * assemblies in a fixed order, then records the outcome as a feature flag through
 * PT_Installer_WinRegistry.SetMSIRegistry. Registration and unregistration both go through
 * RegAsmWrapper, which starts RegAsm as a hidden child process and returns its exit code with the
 * captured output. Uninstall also sweeps leftover overlay identifier keys from the local machine
 * hive in each registry view. Callers supply a log delegate, which receives the RegAsm output and
 * any errors caught during cleanup.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace PT_Installer_Shared
{
	public class PT_Installer_ShellOverlays
	{
        /// <summary>
        /// Each assembly runs on a pool thread but is awaited before the next starts, so
        /// registration is strictly sequential. If RegisterDLL throws for one assembly, the later
        /// ones are skipped and the flag is never set to "1".
        /// </summary>
        public static async Task RegisterIconOverlay(string installedLocation, Action<string> log)
        {
            await Task.Run(() => { RegisterDLL(installedLocation, "01SecureBoxBlocked", log); });
            await Task.Run(() => { RegisterDLL(installedLocation, "02SecureBoxSyncing", log); });
            await Task.Run(() => { RegisterDLL(installedLocation, "03SecureBoxNotOwnerLocked", log); });
            await Task.Run(() => { RegisterDLL(installedLocation, "04SecureBoxOwnerLocked", log); });
            await Task.Run(() => { RegisterDLL(installedLocation, "05SecureBoxOwnerSynced", log); });

            PT_Installer_WinRegistry.SetMSIRegistry(PT_Installer_WinRegistry.regKeyMsiFeatureIconOverlay, "1");
            log("Icon overlay installed successfully");
        }

        /// <summary>
        /// Unregistration ignores RegAsm exit codes and the cleanup catches registry errors, so a
        /// normal run reaches the point where the feature flag is set to "0" even when the handlers
        /// were already gone.
        /// </summary>
        public static async Task UnRegisterIconOverlay(string installedLocation, Action<string> log)
        {
            await Task.Run(() => { UnRegisterDLL(installedLocation, "01SecureBoxBlocked", log); });
            await Task.Run(() => { UnRegisterDLL(installedLocation, "02SecureBoxSyncing", log); });
            await Task.Run(() => { UnRegisterDLL(installedLocation, "03SecureBoxNotOwnerLocked", log); });
            await Task.Run(() => { UnRegisterDLL(installedLocation, "04SecureBoxOwnerLocked", log); });
            await Task.Run(() => { UnRegisterDLL(installedLocation, "05SecureBoxOwnerSynced", log); });

            log(string.Format("Start {0}", nameof(DeleteExistingOverlayHandlers)));
            // Runs after all five unregister calls and removes identifier keys left behind,
            // including keys registered under the other overlay names in the list.
            await DeleteExistingOverlayHandlers(log);
            log(string.Format("{0} done", nameof(DeleteExistingOverlayHandlers)));

            PT_Installer_WinRegistry.SetMSIRegistry(PT_Installer_WinRegistry.regKeyMsiFeatureIconOverlay, "0");
            log("Icon overlay Uninstalled successfully");
        }

        /// <summary>
        /// RegAsm is located from the SystemRoot variable. The method picks Framework64 on a 64-bit
        /// OS and Framework otherwise, and the framework version folder is fixed.
        /// </summary>
        private static int RegAsmWrapper(string installedLocation, string dllName, string regAsmParameter, out string logStandardOutput, out string logStandardError)
        {
            // Only /codebase and /unregister pass this guard; any other value throws before a
            // process is started.
            if (regAsmParameter != "/codebase" && regAsmParameter != "/unregister") {
                throw new ArgumentOutOfRangeException(nameof(regAsmParameter), regAsmParameter, "Valid params are `/codebase` or `/unregister`");
            }

            var systemRootPath = Environment.GetEnvironmentVariable("SystemRoot");
            var netFrameworkPath = Path.Combine(systemRootPath, "Microsoft.NET", Environment.Is64BitOperatingSystem ? "Framework64" : "Framework", "v4.0.30319");

            ProcessStartInfo startInfo = new ProcessStartInfo {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = Path.Combine(netFrameworkPath, "RegAsm.exe"),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            string dllPath = Path.Combine(installedLocation, dllName + ".dll");
            string tlbPath = Path.Combine(installedLocation, dllName + ".tlb");
            // For assembly X under C:\App, the arguments become "C:\App\X.dll" /tlb:"C:\App\X.tlb"
            // followed by the parameter. The quotes keep paths with spaces intact, and the type
            // library is written beside the assembly.
            startInfo.Arguments = string.Format("\"{0}\"", dllPath) + " /tlb:" + string.Format("\"{0}\"", tlbPath) + " " + regAsmParameter;
            startInfo.Verb = "runas";
            // Standard output is read to its end first, then standard error, and only then does
            // the method wait for exit. Both log strings are complete, each prefixed with the
            // assembly name, before the exit code is returned.
            using (var regAsmProcess = Process.Start(startInfo)) {
                logStandardOutput = string.Format("Trace of StandardOutput {0}: {1}", dllName, regAsmProcess.StandardOutput.ReadToEnd());
                logStandardError = string.Format("Trace of StandardError {0}: {1}", dllName, regAsmProcess.StandardError.ReadToEnd());
                regAsmProcess.WaitForExit();
                return regAsmProcess.ExitCode;
            }
        }

        /// <summary>
        /// A non-zero RegAsm exit code becomes an InvalidOperationException. Both output traces are
        /// logged before the throw, so the log shows why registration failed.
        /// </summary>
        private static void RegisterDLL(string installedLocation, string dllName, Action<string> log)
        {
            int exitCode = RegAsmWrapper(installedLocation, dllName, "/codebase", out string logStandardOutput, out string logStandardError);

            log(logStandardOutput);
            log(logStandardError);
            if (exitCode != 0)
                throw new InvalidOperationException(string.Format("RegAsm failed to register {0} (exit code {1})", dllName, exitCode));
        }

        /// <summary>
        /// The exit code is discarded, so a failure for one assembly does not stop the remaining
        /// ones or the cleanup that follows.
        /// </summary>
        private static void UnRegisterDLL(string installedLocation, string dllName, Action<string> log)
        {
            RegAsmWrapper(installedLocation, dllName, "/unregister", out string logStandardOutput, out string logStandardError);

            log(logStandardOutput);
            log(logStandardError);
        }

        /// <summary>
        /// Errors from the registry sweep are caught inside the task and logged. The outer catch
        /// logs anything raised while starting or awaiting the task, so registry failures are
        /// logged here and not passed on to the uninstall.
        /// </summary>
        private static async Task DeleteExistingOverlayHandlers(Action<string> log)
        {
            try {
                await Task.Run(() => {
                    try {
                        foreach (var registryView in PT_Installer_WinRegistry.GetRegistryViews()) {
                            // The sweep repeats for each view from GetRegistryViews and opens the
                            // identifiers key as writable; a view where that key is absent is
                            // skipped.
                            using (RegistryKey overlayHandlerKeys = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView)) {
                                using (RegistryKey shellIconOverlayIdentifiers = overlayHandlerKeys.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers", true)) {
                                    if (shellIconOverlayIdentifiers != null) {
                                        string[] overlayNames = new string[] {
                                    "IDGARD",
                                    "SecureBox",
                                    "uCloud",
                                    "VersCloud"
                                };
                                        // Each candidate name is zero to fourteen leading spaces,
                                        // a double-quote character, a two-digit index and one of
                                        // five state suffixes. For example, i = 3 with the first
                                        // overlay name gives three spaces, a quote, 01, the name
                                        // and Blocked. That makes 15 × 4 × 5 = 300 deletions per
                                        // view.
                                        for (int i = 0; i < 15; i++) {
                                            var space = i == 0 ? string.Empty : new string(' ', i);
                                            foreach (string overlayName in overlayNames) {
                                                var subKeyPath = string.Format("{0}{1}", space, "\"01" + overlayName + "Blocked");
                                                // With throwOnMissingSubKey set to false, a name
                                                // that does not exist is skipped without an
                                                // exception.
                                                shellIconOverlayIdentifiers.DeleteSubKeyTree(subKeyPath, false);
                                                subKeyPath = string.Format("{0}{1}", space, "\"02" + overlayName + "Syncing");
                                                shellIconOverlayIdentifiers.DeleteSubKeyTree(subKeyPath, false);
                                                subKeyPath = string.Format("{0}{1}", space, "\"03" + overlayName + "NotOwnerLocked");
                                                shellIconOverlayIdentifiers.DeleteSubKeyTree(subKeyPath, false);
                                                subKeyPath = string.Format("{0}{1}", space, "\"04" + overlayName + "OwnerLocked");
                                                shellIconOverlayIdentifiers.DeleteSubKeyTree(subKeyPath, false);
                                                subKeyPath = string.Format("{0}{1}", space, "\"05" + overlayName + "OwnerSynced");
                                                shellIconOverlayIdentifiers.DeleteSubKeyTree(subKeyPath, false);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    } catch (Exception ex) {
                        log(ex.ToString());
                    }
                });
            } catch (Exception ex) {
                log(ex.ToString());
            }
        }
    }
}
