/*
 * Two checks for an existing installation, used by the check action. The first only logs the
 * version and location it is given. The second looks for the main executable in two fixed Program
 * Files folders and in the given path. Each method logs a start line, its findings and a done
 * line, and returns false if an exception occurs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;


namespace iDGARDCustomAction.Services
{
    internal static class IsApplicationInstalledService
    {
        /// <summary>
        /// Check if PT is installet via registry ('Uninstall' path in registry)
        /// </summary>
        /// <returns></returns>
        internal static bool CheckViaRegistry(string version, string installedLocation)
        {
            try
            {
                LoggerService.Log($"Check (via registry) if PT is installed?");

                LoggerService.Log(string.IsNullOrEmpty(version) ? "No PT Version found!" : "Current PT Version is : " + version);
                LoggerService.Log(string.IsNullOrEmpty(installedLocation) ? "No PT InstalledLocation found!" : "Current PT InstalledLocation is : " + installedLocation);

                // Returns true whenever logging does not throw. The values passed in are only
                // logged, not judged, so even an empty version gives true.
                return true;
            }
            catch (Exception ex)
            {
                LoggerService.Log($"Error: Check (via registry) if PT is installed?: { ex.Message }");
                return false;
            }
            finally
            {
                LoggerService.Log($"Check (via registry) if PT is installed? - done.");
            }
        }

        /// <summary>
        /// Check if PT is installet via the program folders (and the given installation path)
        /// </summary>
        /// <returns></returns>
        internal static bool CheckViaProgramsFolder(string installationPath)
        {
            try
            {
                LoggerService.Log($"Check (via ProgramFiles) if PT is installed?");

                var installedLocations = new List<string>
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"LORRATO\SELVAVO"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"LORRATO\SELVAVO"),
                };
                // A blank path is skipped. A path equal to one of the fixed folders is checked and
                // logged a second time.
                if (!string.IsNullOrWhiteSpace(installationPath))
                {
                    installedLocations.Add(installationPath);
                }

                bool foundIDGARD = false;

                foreach (var location in installedLocations)
                {
                    // foundIDGARD stays true once any folder holds the executable. foundSelvaVo is
                    // reset on each pass and only drives the log line.
                    bool foundSelvaVo = false;
                    // For example, with three folders where only the second holds the file, the
                    // log shows found once and the method returns true.
                    var pathToCheck = Path.Combine(location, "SELVAVO.exe");
                    if (File.Exists(pathToCheck))
                    {
                        foundSelvaVo = true;
                        foundIDGARD = true;
                    } 
                    var exists = (foundSelvaVo) ? $"found" : "not found";
                    LoggerService.Log($@"PT path to check: {pathToCheck} [{exists}]");
                } 

                return foundIDGARD;
            }
            catch (Exception ex)
            {
                LoggerService.Log($"Error: Check (via ProgramFiles) if PT is installed?: { ex.Message }");
                return false;
            }
            finally
            {
                LoggerService.Log($"Check (via ProgramFiles) if PT is installed? - done.");
            }
        }

    }
}
