/*
 * Opens an encrypted file for viewing and ends the program when the viewer closes. It first looks
 * for a plain copy left by an earlier open, named "~(secure)" plus the file name without its
 * extension. If that copy was edited, it is encrypted back over the file; if not, it is deleted.
 * The file is then decrypted again by StorageUtilities.DecryptFile into a new hidden copy. The
 * main window is hidden and the copy is opened in Paint or its associated program. The copy made
 * in this run is left in place, and the next call handles it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using SELVAVO.Core;
using PT_Installer_Shared;

namespace PtViewer
{
    public class FileViewer
    {
        public static async Task OpenEncyptedFile(string path)
        {
            try
            {
                // Builds the same name that DecryptFile gives its output, so the copy from the
                // last open is found: "C:\Box\report.pdf.enc" maps to
                // "C:\Box\~(secure)report.pdf".
                var unEncryptedFilePath = Path.Combine(Directory.GetParent(path).ToString(), "~(secure)" + Path.GetFileNameWithoutExtension(path));

                // The full name, extension included, serves as the temp file's name and as the
                // name DecryptFile decrypts.
                var unEncryptedFileName = Path.GetFileName(path);

                // Joined to a file name by plain concatenation, so this path is expected to end in
                // a separator.
                var tempPath = PT_Installer_StorageLocation.GetTempPath();

                //Back 
                try
                {
                    // A copy whose write time differs from its creation time was edited, so it is
                    // encrypted back over the original; an unchanged copy is just deleted. A failure
                    // is passed on, so the edited copy is not decrypted over and the user is told.
                    if (File.Exists(unEncryptedFilePath) && 
                        File.GetLastWriteTime(unEncryptedFilePath).TrimMilliseconds() != File.GetCreationTime(unEncryptedFilePath).TrimMilliseconds())
                    {
                        // When this is false, StoreEncryptFile checks again, on the temp output
                        // path rather than on this path.
                        var offline = await TalreRa.Core.OfflineBoxes.IsBoxOffline(path);

                        //back to offline
                        await SELVAVO.Core.StorageUtilities.StoreEncryptFile(unEncryptedFilePath, tempPath + unEncryptedFileName, offline);

                        // Encryption writes to the temp file first, and the original is replaced
                        // only after it succeeds, so a failed encryption leaves the original
                        // intact.
                        File.Delete(path);
                        File.Move(tempPath + unEncryptedFileName, path);
                    }
                    else
                        File.Delete(unEncryptedFilePath);
                }
                catch
                {
                    throw;
                }

                var filePath = string.Empty;
                try
                {
                    // Returns the path of the new hidden plain copy, built from the same directory
                    // and file name as unEncryptedFilePath.
                    filePath = await SELVAVO.Core.StorageUtilities.DecryptFile(Path.GetDirectoryName(path), unEncryptedFileName);
                }
                catch (CryptographicException CryptoEx)
                {
                    throw CryptoEx;
                }
                catch (UnauthorizedAccessException UnAuthorizedEx)
                {
                    throw UnAuthorizedEx;
                }
               
                // FirstOrDefault lets this run when no main window exists; the window stays hidden
                // until the process exits.
                var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                if (mainWindow != null)
                    mainWindow.Hide();

                // Waiting for the viewer on a pool thread keeps the UI thread free for that time.
                await Task.Run(() =>
                {
                    var extension = Path.GetExtension(filePath);

                    // The extension match ignores case, so "photo.Jpg" opens in mspaint with the
                    // path quoted to keep spaces. An extension not in the list, such as ".tif",
                    // opens with the shell's associated program.
                    using (var process = extension.Equals(@".BMP", StringComparison.OrdinalIgnoreCase) ||
                           extension.Equals(@".JPG", StringComparison.OrdinalIgnoreCase) ||
                           extension.Equals(@".JPEG", StringComparison.OrdinalIgnoreCase) ||
                           extension.Equals(@".PNG", StringComparison.OrdinalIgnoreCase) ||
                           extension.Equals(@".ICO", StringComparison.OrdinalIgnoreCase) ||
                           extension.Equals(@".GIF", StringComparison.OrdinalIgnoreCase) ||
                           extension.Equals(@".TIFF", StringComparison.OrdinalIgnoreCase)
                                                                             ? Process.Start("mspaint", string.Format("\"{0}\"", filePath))
                                                                             : Process.Start(filePath))
                    {
                        // Process.Start can return null when no new process is started, for
                        // example when an already running program takes the file; the code then
                        // goes straight to exiting.
                        if (process != null)
                            process.WaitForExit();
                    }
                });

                // Ends the whole process once the viewer closes, so nothing after this runs and
                // the plain copy stays until the next open.
                Environment.Exit(0);
            }
            catch(IOException IOEx)
            {
                throw IOEx;
            }
        }
    }
}
