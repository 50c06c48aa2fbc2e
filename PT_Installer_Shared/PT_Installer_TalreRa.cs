/*
 * Registers and removes a file-type association in HKEY_CLASSES_ROOT: the extension key names a
 * ProgID, which carries the description, the open command and the icon. AssociatePt and
 * DeleteFileExtensions also record the outcome as "1" or "0" in an MSI registry value.
 */
using System;
using Microsoft.Win32;

namespace PT_Installer_Shared
{
    public class PT_Installer_TalreRa
    {
        public const string TalreRaExtenstion = ".idgard";
        public const string TalreRaKey = "IDGARDFile";
        public const string TalreRaDescription = "IDGARD Secured File";

        /// <summary>
        /// Returns false without touching the registry when the extension key already exists.
        /// Otherwise it creates the keys in each registry view and returns true only if at least
        /// one view was written.
        /// </summary>
        public static bool AssociatePt(string AssemblyPath, string iconPath, string extension = TalreRaExtenstion)
        {
            if (DoesFileAssociationExists(extension))
                return false;

            // The command quotes both the program path and %1, which the shell replaces with the
            // opened file's path, so paths with spaces stay intact.
            var success = CreateFileAssociation("\"" + AssemblyPath + "\"" + " \"%1\"", iconPath, extension, TalreRaKey, TalreRaDescription);

            // Write to MSI registry
            PT_Installer_WinRegistry.SetMSIRegistry(PT_Installer_WinRegistry.regKeyMsiFeatureTalreRa, "1");

            return success > 0;
        }

        /// <summary>
        /// Removes the ProgID and, while it points at that ProgID, the extension key; a missing key
        /// is no error.
        /// </summary>
        public static void DeleteFileExtensions()
        {
            // delete extensions
            Registry.ClassesRoot.DeleteSubKeyTree(TalreRaKey, false);
            using (var extensionKey = Registry.ClassesRoot.OpenSubKey(TalreRaExtenstion))
            {
                // Equals compares string contents. A missing extension key yields null, which
                // never matches.
                if (TalreRaKey.Equals(extensionKey?.GetValue("")))
                    Registry.ClassesRoot.DeleteSubKeyTree(TalreRaExtenstion);
            }

            // Write to MSI registry
            PT_Installer_WinRegistry.SetMSIRegistry(PT_Installer_WinRegistry.regKeyMsiFeatureTalreRa, "0");
        }

        /// <summary>
        /// Returns the number of registry views written, or -1 when any registry call throws. A
        /// view whose ProgID key already exists is skipped.
        /// </summary>
        private static int CreateFileAssociation(string path, string iconPath, string extension = TalreRaExtenstion, string key = TalreRaKey, string description = TalreRaDescription)
        {
            try
            {
                var successCounter = 0;
                foreach (var registryView in PT_Installer_WinRegistry.GetRegistryViews())
                {
                    var root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, registryView);
                    if (root.OpenSubKey(key) != null)
                        continue;

                    root.CreateSubKey(extension, true).SetValue("", key);
                    var progIdKey = root.CreateSubKey(key);
                    progIdKey.SetValue("", description);
                    progIdKey.CreateSubKey("shell").CreateSubKey("open").CreateSubKey("command").SetValue("", path);
                    progIdKey.CreateSubKey("DefaultIcon").SetValue("", iconPath);

                    successCounter++;
                }

                return successCounter;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        private static bool DoesFileAssociationExists(string extension)
        {
            // Only the default view of HKEY_CLASSES_ROOT is checked here, unlike the per-view loop
            // in CreateFileAssociation.
            using var hasExtension = Registry.ClassesRoot.OpenSubKey(extension);

            return hasExtension != null;
        }
    }
}
