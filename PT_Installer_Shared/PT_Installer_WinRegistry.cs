/*
 * Reads and writes installer values under one product key in the Windows registry. Writes go
 * either to HKLM in every registry view (SetMSIRegistry) or to HKCU only (SetProductRegistry),
 * always stored as strings. Reads go through OpenRegKeyForRead, which searches HKCU and HKLM
 * across views and falls back to a WOW6432Node path; the typed getters and flag properties are
 * built on it. GetRegistryViews is shared with the shell overlay code so that both 32- and 64-bit
 * views are covered.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;


namespace PT_Installer_Shared
{
    public static class PT_Installer_WinRegistry
    {
        public const string MSIRegistryPath = @"SOFTWARE\LORRATO\SecureBoxSync";

        /// <summary>
        /// Returns Default and Registry32, plus Registry64 on a 64-bit OS; Default then matches one
        /// of the explicit views, so callers may visit the same key twice.
        /// </summary>
        internal static IEnumerable<RegistryView> GetRegistryViews()
        {
            var registryViews = new List<RegistryView> { RegistryView.Default, RegistryView.Registry32 };
            if (Environment.Is64BitOperatingSystem)
            {
                registryViews.Add(RegistryView.Registry64);
            }

            return registryViews;
        }

        /// <summary>
        /// Writes the value into HKLM under MSIRegistryPath in every view and creates the key as
        /// needed; null is stored as an empty string and other values via ToString, e.g.
        /// SetMSIRegistry(regKeyMsiFeatureIconOverlay, "1").
        /// </summary>
        public static void SetMSIRegistry(string key, object value)
        {
            if (string.IsNullOrEmpty(key))
            {
                new ArgumentNullException(nameof(key));
            }

            var registryViews = GetRegistryViews();
            var registryHives = new List<RegistryHive>();
            registryHives.Add(RegistryHive.LocalMachine);

            foreach (var registryHive in registryHives)
            {
                foreach (var view in registryViews)
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(registryHive, view))
                    using (var regKeyForWrite = baseKey.CreateSubKey(MSIRegistryPath, true))
                    {
                        if (regKeyForWrite != null)
                        {
                            regKeyForWrite.SetValue(key, value == null ? string.Empty : value.ToString());
                            regKeyForWrite.Close();
                        }
                    }
                }
            }
        }

        private static RegistryKey OpenRegKeyForWrite()
        {
            return Registry.CurrentUser.CreateSubKey(MSIRegistryPath, true);
        }

        /// <summary>
        /// Writes to HKCU only, in the default view, with the same null-to-empty and ToString
        /// conversion as SetMSIRegistry.
        /// </summary>
        public static void SetProductRegistry(string key, object value)
        {
            using (var regKeyForWrite = OpenRegKeyForWrite())
            {
                regKeyForWrite?.SetValue(key, value == null ? string.Empty : value.ToString());
                regKeyForWrite.Close();
            }
        }

        /// <summary>
        /// Returns null for a null or empty key, or when no location holds the value; the first
        /// non-null hit wins, and the result records the full key name and view where it was found.
        /// </summary>
        public static MsiInstallerRegKey OpenRegKeyForRead(string key,
        string msiRegistryPath = MSIRegistryPath)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            var registryViews = GetRegistryViews();
            var registryHives = new List<RegistryHive>();
            registryHives.Add(RegistryHive.CurrentUser);
            registryHives.Add(RegistryHive.LocalMachine);

            MsiInstallerRegKey result = null;
            // The search order is HKCU then HKLM, each across the views from GetRegistryViews; the
            // breaks after each view and each hive stop the search at the first value found.
            foreach (var registryHive in registryHives)
            {
                foreach (var view in registryViews)
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(registryHive, view))
                    using (var regKeyForRead = baseKey.OpenSubKey(msiRegistryPath))
                    {
                        if (regKeyForRead != null)
                        {
                            var regValue = regKeyForRead.GetValue(key);
                            if (regValue != null)
                            {
                                result = new MsiInstallerRegKey(regKeyForRead.Name, regKeyForRead.View, regValue);
                            }
                        }
                    }

                    if (result != null)
                    {
                        break;
                    }
                }

                if (result != null)
                {
                    break;
                }
            }

            // When the view loop found nothing, these two fallbacks repeat the default-view
            // lookups through the static Registry roots.
            if (result == null)
            {
                using (var regKeyForRead = Registry.CurrentUser.OpenSubKey(msiRegistryPath))
                {
                    if (regKeyForRead != null)
                    {
                        var regValue = regKeyForRead.GetValue(key);
                        if (regValue != null)
                        {
                            result = new MsiInstallerRegKey(regKeyForRead.Name, regKeyForRead.View, regValue);
                        }
                    }
                }
            }

            if (result == null)
            {
                using (var regKeyForRead = Registry.LocalMachine.OpenSubKey(msiRegistryPath))
                {
                    if (regKeyForRead != null)
                    {
                        var regValue = regKeyForRead.GetValue(key);
                        if (regValue != null)
                        {
                            result = new MsiInstallerRegKey(regKeyForRead.Name, regKeyForRead.View, regValue);
                        }
                    }
                }
            }

            // As a last step the path is retried with SOFTWARE replaced, e.g.
            // SOFTWARE\LORRATO\SecureBoxSync becomes SOFTWARE\WOW6432Node\LORRATO\SecureBoxSync;
            // the retried path contains WOW6432Node, so the recursion goes only one level deep.
            if (result == null && !msiRegistryPath.Contains("WOW6432Node"))
            {
                var msiRegistryPathWow6432Node =
                    msiRegistryPath.Replace(@"SOFTWARE", @"SOFTWARE\WOW6432Node");
                // Replace returns a path without SOFTWARE unchanged, and this check keeps such a
                // path from recursing on itself forever.
                if (!string.Equals(msiRegistryPath, msiRegistryPathWow6432Node))
                {
                    result = OpenRegKeyForRead(key, msiRegistryPathWow6432Node);
                }
            }

            return result;
        }

        /// <summary>
        /// Holds a located value: the full key name, the registry view it came from, and the raw
        /// stored object.
        /// </summary>
        public class MsiInstallerRegKey
        {
            public MsiInstallerRegKey(string name, RegistryView registryView, object value)
            {
                Name = name;
                RegistryView = registryView;
                Value = value;
            }

            public string Name { get; }
            public RegistryView RegistryView { get; }
            public object Value { get; }
        }

        /// <summary>
        /// Value names stored under MSIRegistryPath; the shell overlay install and uninstall write
        /// the overlay flag as "1" or "0".
        /// </summary>
        public const string regKeyVersion = "Version";
        public const string regKeyInstalledLocation = "InstallLocation";
        public const string regKeyMsiFeatureIconOverlay = "MsiFeatureIconOverlay";
        public const string regKeyMsiFeatureTalreRa = "MsiFeatureTalreRa";
        public const string regKeyIconOverlayEnabled = "IconOverlayEnabled";

        /// <summary>
        /// True when the overlay feature flag that RegisterIconOverlay writes reads "1".
        /// </summary>
        public static bool MsiFeatureIconOverlay => (OpenRegKeyForRead(regKeyMsiFeatureIconOverlay)?.Value as string) == "1";

        /// <summary>
        /// The user's overlay setting in the product registry; on only when it reads "1".
        /// </summary>
        public static bool IconOverlayEnabled => (OpenRegKeyForRead(regKeyIconOverlayEnabled)?.Value as string) == "1";

        /// <summary>
        /// Returns an empty string when no value is found; a found value that is not a string makes
        /// the cast throw.
        /// </summary>
        public static string GetVersionFromRegistry()
        {
	        var msiRegistryValue = OpenRegKeyForRead(regKeyVersion);
	        if (msiRegistryValue != null && msiRegistryValue.Value != null)
	        {
		        return (string)msiRegistryValue.Value;
	        }
	        return string.Empty;
        }

        public static string GetInstalledLocationFromRegistry()
        {
            var msiRegistryValue = OpenRegKeyForRead(regKeyInstalledLocation);
            if (msiRegistryValue != null && msiRegistryValue.Value != null)
            {
                return (string)msiRegistryValue.Value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Deletes the SelvaVo value from the current user's Run key; a missing key returns early,
        /// and a missing value is ignored because DeleteValue is passed false.
        /// </summary>
        public static void RemoveSelvaVoAutoStart()
        {
            const string keyValue = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            using (var reg = Registry.CurrentUser.OpenSubKey(keyValue, true))
            {
                if (reg == null)
                {
                    return;
                }
                reg.DeleteValue("SelvaVo", false);
            }
        }
    }
}
