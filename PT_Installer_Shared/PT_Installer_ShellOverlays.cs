/*
 * Registers and unregisters five shell icon overlay DLLs by running the .NET Framework RegAsm tool
 * on each one, then records the result as an overlay feature flag through
 * PT_Installer_WinRegistry. RegisterIconOverlay and UnRegisterIconOverlay go through the same five
 * DLL names in a fixed order, each in its own Task.Run that is awaited before the next starts, so
 * only one RegAsm process runs at a time. Uninstalling also sweeps HKLM's
 * ShellIconOverlayIdentifiers key of handler entries under several product names before it clears
 * the flag. All progress and tool output go to the caller's log delegate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PT_Installer_Shared
{
    public class PT_Installer_ShellOverlays
    {
        /// <summary>
        /// If RegAsm fails on any DLL, RegisterDLL throws and the exception passes through the
        /// await, so the remaining DLLs are not registered and the flag is not set to "1"; on
        /// success all five register in order and the flag is written once at the end.
        /// </summary>
        public static async Task RegisterIconOverlay(string installedLocation, Action<string> log)
        {
            // dotnet 데스크탑 버전에서 dll 딜리트가 사용자의 이용을 방해할 수 있으므로 기존 dll 은 남겨놓자
            await Task.Run(() => { RegisterDLL(installedLocation, "01SecureBoxBlocked", log); });
            await Task.Run(() => { RegisterDLL(installedLocation, "02SecureBoxSyncing", log); });
            await Task.Run(() => { RegisterDLL(installedLocation, "03SecureBoxNotOwnerLocked", log); });
            await Task.Run(() => { RegisterDLL(installedLocation, "04SecureBoxOwnerLocked", log); });
            await Task.Run(() => { RegisterDLL(installedLocation, "05SecureBoxOwnerSynced", log); });

            PT_Installer_WinRegistry.SetMSIRegistry(PT_Installer_WinRegistry.regKeyMsiFeatureIconOverlay, "1");
            log.Invoke("Icon overlay installed successfully");
        }

        /// <summary>
        /// Unregistration ignores RegAsm exit codes, so every one of the five DLLs is attempted and
        /// the method still runs the registry sweep and sets the flag to "0" when some of them
        /// fail.
        /// </summary>
        public static async Task UnRegisterIconOverlay(string installedLocation, Action<string> log)
        {
            await Task.Run(() => { UnRegisterDLL(installedLocation, "01SecureBoxBlocked", log); });
            await Task.Run(() => { UnRegisterDLL(installedLocation, "02SecureBoxSyncing", log); });
            await Task.Run(() => { UnRegisterDLL(installedLocation, "03SecureBoxNotOwnerLocked", log); });
            await Task.Run(() => { UnRegisterDLL(installedLocation, "04SecureBoxOwnerLocked", log); });
            await Task.Run(() => { UnRegisterDLL(installedLocation, "05SecureBoxOwnerSynced", log); });

            log.Invoke("Start DeleteExistingOverlayHandlers");
            await DeleteExistingOverlayHandlers(log);
            log.Invoke("DeleteExistingOverlayHandlers done");

            PT_Installer_WinRegistry.SetMSIRegistry(PT_Installer_WinRegistry.regKeyMsiFeatureIconOverlay, "0");
            log.Invoke("Icon overlay Uninstalled successfully");
        }

        /// <summary>
        /// RegAsm .exe 를 활용하여 dll 을 등록하거나 등록을 해제한다.
        /// </summary>
        private static int RegAsmWrapper(string installedLocation, string dllName, string regAsmParameter,
            out string logStandardOutput, out string logStandardError)
        {
            // Only these two switches are accepted; any other value throws before a process is
            // started.
            if (regAsmParameter != "/codebase" && regAsmParameter != "/unregister")
                throw new ArgumentOutOfRangeException(nameof(regAsmParameter), regAsmParameter,
                    "Valid params are `/codebase` or `/unregister`");

            // Builds the RegAsm path from SystemRoot and picks Framework64 on a 64-bit OS, e.g.
            // C:\Windows\Microsoft.NET\Framework64\v4.0.30319\RegAsm.exe; if SystemRoot is unset,
            // Path.Combine throws on the null.
            var winDir = Environment.GetEnvironmentVariable("SystemRoot");
            var dotNetFrameworkDir = Path.Combine(winDir, "Microsoft.NET",
                Environment.Is64BitOperatingSystem ? "Framework64" : "Framework", "v4.0.30319");
            var start = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = Path.Combine(dotNetFrameworkDir, "RegAsm.exe"),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            var dllFullPath = Path.Combine(installedLocation, $"{dllName}.dll");
            var tlbFullPath = Path.Combine(installedLocation, $"{dllName}.tlb");

            // For dllName 01SecureBoxBlocked in C:\App this yields "C:\App\01SecureBoxBlocked.dll"
            // /tlb:"C:\App\01SecureBoxBlocked.tlb" /codebase, with both paths quoted so that
            // spaces in the install folder survive.
            start.Arguments = $"\"{dllFullPath}\"" + " /tlb:" + $"\"{tlbFullPath}\"" + " " + regAsmParameter;

            //관리자 권한으로 실행
            start.Verb = "runas";

            using (var proc = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so the child cannot stall
                // on a full redirected stdout pipe; the exit code is returned for the caller to
                // judge.
                logStandardOutput = "Trace of StandardOutput " + dllName + ": " + proc.StandardOutput.ReadToEnd();
                logStandardError = "Trace of StandardError " + dllName + ": " + proc.StandardError.ReadToEnd();
                proc.WaitForExit();
                return proc.ExitCode;
            }
        }

        private static void RegisterDLL(string installedLocation, string dllName, Action<string> log)
        {
            var exitCode = RegAsmWrapper(installedLocation, dllName, "/codebase", out var regout, out var regerr);
            log.Invoke(regout);
            log.Invoke(regerr);
            // Both streams are logged before this check, so a failing run's output is still
            // recorded before the exception.
            if (exitCode != 0)
                throw new InvalidOperationException($"RegAsm failed to register {dllName} (exit code {exitCode})");
        }

        private static void UnRegisterDLL(string installedLocation, string dllName, Action<string> log)
        {
            RegAsmWrapper(installedLocation, dllName, "/unregister", out var unregout, out var unregerr);
            log.Invoke(unregout);
            log.Invoke(unregerr);
        }

        /// <summary>
        /// Errors anywhere in the sweep are logged and not rethrown, so uninstall goes on to set
        /// the flag; the first exception ends the sweep for all remaining views.
        /// </summary>
        private static async Task DeleteExistingOverlayHandlers(Action<string> log)
        {
            try
            {
                await Task.Run(() =>
                {
                    try
                    {
                        foreach (var view in PT_Installer_WinRegistry.GetRegistryViews())
                        {
                            using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                            using (var shellIconOverlayIdentifiers =
                                   localKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers",
                                       true))
                            {
                                // A view that lacks the key is skipped, and the key is not
                                // created.
                                if (shellIconOverlayIdentifiers == null)
                                {
                                    continue;
                                }

                                var overlayIdentifierNames = new[] { "IDGARD", "SecureBox", "uCloud", "VersCloud" };

                                // Tries padding widths from 0 to 14 spaces for each of the four
                                // names and five suffixes, which is 300 deletions per view; e.g. i
                                // = 2 with uCloud gives two spaces, a double-quote character, then
                                // 01uCloudBlocked.
                                for (var i = 0; i < 15; i++)
                                {
                                    var space = i == 0 ? string.Empty : new string(' ', i);
                                    foreach (var overlayIdentifierName in overlayIdentifierNames)
                                    {
                                        var fullOverlayIdentifierName =
                                            string.Format("{0}{1}", space, "\"01" + overlayIdentifierName + "Blocked");
                                        // Passing false turns a missing subkey into a no-op
                                        // instead of an exception, so most of these attempts
                                        // quietly do nothing.
                                        shellIconOverlayIdentifiers.DeleteSubKeyTree(fullOverlayIdentifierName, false);

                                        fullOverlayIdentifierName =
                                            string.Format("{0}{1}", space, "\"02" + overlayIdentifierName + "Syncing");
                                        shellIconOverlayIdentifiers.DeleteSubKeyTree(fullOverlayIdentifierName, false);

                                        fullOverlayIdentifierName = string.Format("{0}{1}", space,
                                            "\"03" + overlayIdentifierName + "NotOwnerLocked");
                                        shellIconOverlayIdentifiers.DeleteSubKeyTree(fullOverlayIdentifierName, false);

                                        fullOverlayIdentifierName = string.Format("{0}{1}", space,
                                            "\"04" + overlayIdentifierName + "OwnerLocked");
                                        shellIconOverlayIdentifiers.DeleteSubKeyTree(fullOverlayIdentifierName, false);

                                        fullOverlayIdentifierName = string.Format("{0}{1}", space,
                                            "\"05" + overlayIdentifierName + "OwnerSynced");
                                        shellIconOverlayIdentifiers.DeleteSubKeyTree(fullOverlayIdentifierName, false);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Invoke(ex.ToString());
                    }
                });
            }
            catch (Exception ex)
            {
                log.Invoke(ex.ToString());
            }
        }
    }
}
