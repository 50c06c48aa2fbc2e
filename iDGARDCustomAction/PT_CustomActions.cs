/*
 * Entry points that a Windows Installer session calls as custom actions. Each public method marked
 * [CustomAction] passes its body to DoWrappedMethod, which logs through LoggerService and turns
 * any exception into ActionResult.Failure, so nothing escapes to the installer. The actions log
 * session and OS details and check for an existing installation. They also delete leftover files
 * from the install folder, register or unregister shell icon overlays and then end Explorer, and
 * create a file association. The install folder comes either from CustomActionData or from a
 * registry lookup with a Program Files fallback.
 */
using iDGARDCustomAction.Services;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using PT_Installer_Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace iDGARDCustomAction
{
    public class PT_CustomActions
    {
        /// <summary>
        /// it will run a custom action (synchronously) 
        /// Important: Use 'return DoWrappedMethod("test action", () => 
        /// {
        ///  expression
        /// });'
        /// </summary>
        private static ActionResult DoWrappedMethod(string log_key, Action action)
        {
            // The body runs on the calling thread. The finally block writes the closing line
            // whether the body returned or threw, so every run leaves a start line, one result
            // line and a done line in the log. Only the exception message is logged, not the stack
            // trace.
            try
            {
                LoggerService.Log($@"{log_key}");
                action.Invoke();
                LoggerService.Log($@"{log_key} - [ActionResult:SUCCESS]");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                LoggerService.Log($@"Error: {log_key} - [ActionResult:FAILURE]: {ex.Message}");

                // every message that is > 0 and != 1602 !!! will cancel the install process
                // ERROR_INSTALL_FAILURE = 1603 FATAL_ERROR occurred during installation.
                // https://docs.microsoft.com/en-us/windows/win32/msi/error-codes?redirectedfrom=MSDN
                return ActionResult.Failure;
            }
            finally
            {
                LoggerService.Log($@"{log_key} - done.");
            }
        }

        /// <summary>
        /// it will run a custom action (synchronously) 
        /// Important: Use 'DoWrappedMethodInner(() => 
        /// {
        ///  expression
        /// });'
        /// </summary>
        private static void DoWrappedMethodInner(Action method)
        {
            string methodName = method.Method.Name;

            try
            {
                LoggerService.Log($@"Start of '{methodName}'");
                // Runs the action on a thread-pool thread and blocks until it ends. A failure is
                // caught below, logged and not passed on, so the caller gets neither an exception
                // nor a result and cannot tell success from failure.
                Task.Run(() => { method?.Invoke(); }).Wait();
                LoggerService.Log($@"Successfully done of '{methodName}'");
            }
            catch (Exception ex)
            {
                LoggerService.Log($@"Error during '{methodName}': {ex.Message}");
            }
        }


        [CustomAction]
        public static ActionResult LogSessionAndEnvironmentCustomAction(Session session)
        {
            // Collects the OS table, the admin-mode flag, the product name and code and the APPDIR
            // property into one text block, which is logged as a single message.
            return DoWrappedMethod("Session and Environment Info", () =>
            { 
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(PT_Installer_Logger.GetFriendlyVersionsAsTable());
                sb.AppendLine($"InstallRunMode Admin: {session.GetMode(InstallRunMode.Admin)}");
                sb.AppendLine(session["ProductName"] + " " + session["ProductCode"]);
                sb.AppendLine("InstallPath: " + session["APPDIR"]);

                // Each message is written twice: session.Log puts it into the Windows Installer
                // log, and LoggerService appends it to the temp log file.
                void Log(string msg)
                {
                    session.Log(msg);
                    LoggerService.Log(msg);
                }

                Log(sb.ToString());
            });
        }

        [CustomAction]
        public static ActionResult CheckPTInstallOrNot(Session session)
        {
            return DoWrappedMethod("Check PT installed by current user or not", () =>
            {
                void Log(string msg)
                {
                    session.Log(msg);
                    LoggerService.Log(msg);
                }

                // Check via registry
                bool checkResultOne = IsApplicationInstalledService.CheckViaRegistry(PT_Installer_WinRegistry.GetVersionFromRegistry(), PT_Installer_WinRegistry.GetInstalledLocationFromRegistry());
                // Both check results are only logged. Neither decides the outcome, so this action
                // reports success whether or not an installation is found.
                Log($"CheckViaRegistry: {checkResultOne}");

                // Check via ProgramsFolder
                bool checkResultTwo = IsApplicationInstalledService.CheckViaProgramsFolder(PT_Installer_WinRegistry.GetInstalledLocationFromRegistry());
                Log($"CheckViaProgramsFolder: {checkResultTwo}");
            });
        }

        [CustomAction]
        public static ActionResult DeleteExistingFilesInsideProgramFolder(Session session)
        {
            return DoWrappedMethod("Delete existing files inside ProgramFolder", () =>
            {
                // The base folder is read from CustomActionData rather than from session
                // properties, so the installer has to hand CA_APPDIR to this action through that
                // data.
                string baseDir = session.CustomActionData["CA_APPDIR"];
                LogDeleteFiles($"BaseDir: {baseDir}");

                var files = new List<string>();
                // Each name in this list is resolved relative to the base folder. A file that is
                // not there counts as done.
                files.Add("SQLite.Interop.dll");

                foreach (var file in files)
                {
                    string filePath = Path.Combine(baseDir, file);
                    string exists = (File.Exists(filePath)) ? $"exists" : "not found";
                    LogDeleteFiles($@"File '{filePath}' {exists}.");

                    // Each file has its own try, so a delete that fails, for example on a locked
                    // file, is logged and the loop moves on. Such a failure does not make the
                    // action fail.
                    try
                    {
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                        LogDeleteFiles($@"File '{filePath}' successfully deleted (or was not there).");
                    }
                    catch (Exception e)
                    {
                        LogDeleteFiles($@"File '{filePath}' could not be deleted: {e.Message}!");
                    }
                }
            });
        }

        [CustomAction]
        public static ActionResult UnregisterIconOverlay(Session session)
        {
            return DoWrappedMethod("UnregisterIconOverlay", () =>
            { 
                // Waits for the asynchronous unregister to finish before Explorer is ended. The
                // folder passed in may be empty when the location lookup fails.
                PT_Installer_ShellOverlays.UnRegisterIconOverlay(PT_Installer_Helper.GetInstalledLocationWithFallback(LogUnregisterOverlay) , LogUnregisterOverlay).Wait();

                try
                {
                    LogUnregisterOverlay("KillWindowsExplorer");
                    // Called without restart, so Explorer stays ended after this action. A failure
                    // here is only logged and the one-second pause still follows.
                    PT_Installer_Helper.KillWindowsExplorer();
                }
                catch (Exception exc)
                {
                    LogUnregisterOverlay(exc.ToString());
                }

                Task.Delay(1000).Wait();
            });
        }

        [CustomAction]
        public static ActionResult RegisterIconOverlay(Session session)
        {
            return DoWrappedMethod("RegisterIconOverlay", () => 
            { 
                PT_Installer_ShellOverlays.RegisterIconOverlay(PT_Installer_Helper.GetInstalledLocationWithFallback(LogRegisterOverlay), LogRegisterOverlay).Wait();

                try
                {
                    LogRegisterOverlay("KillWindowsExplorer");
                    // Unlike the unregister action, this passes true, so a new explorer.exe is
                    // started once the old processes have been ended.
                    PT_Installer_Helper.KillWindowsExplorer(true);
                }
                catch (Exception exc)
                {
                    LogRegisterOverlay(exc.ToString());
                }

                Task.Delay(1000).Wait();
            });
        }

        [CustomAction]
        public static ActionResult CreateFileAssociation(Session session)
        {
            return DoWrappedMethod("CreateFileAssociation", () =>
            {
                string installedLocation = PT_Installer_Helper.GetInstalledLocationWithFallback(LogFileAssociation);
                // Both paths point inside the installed folder. AssociatePt returns false without
                // writing when the extension key already exists, and that result is not checked
                // here, so the action still ends with success.
                PT_Installer_TalreRa.AssociatePt(Path.Combine(installedLocation, "TalreRa.exe"), Path.Combine(installedLocation, "AppIcon.ico"), PT_Installer_TalreRa.TalreRaExtenstion);
            });
        }

        /// <summary>
        /// These helpers are the Action&lt;string&gt; callbacks handed to the shared code. Because
        /// the helper itself makes the LoggerService call, the caller file and line written to the
        /// log are those of the helper line, not of the shared code that calls back.
        /// </summary>
        internal static void LogDeleteFiles(string msg) => LoggerService.Log(msg);

        internal static void LogUnregisterOverlay(string msg) => LoggerService.Log(msg);

        internal static void LogRegisterOverlay(string msg) => LoggerService.Log(msg);

        internal static void LogFileAssociation(string msg) => LoggerService.Log(msg);
    }
}
