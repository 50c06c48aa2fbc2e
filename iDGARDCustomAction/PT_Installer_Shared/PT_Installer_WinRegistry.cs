/*
 * Stores and looks up the installer's settings below one fixed subkey path, and exposes the value
 * names as constants. MSI flag writes go to the local machine hive in every view from
 * GetRegistryViews, while product values go to the current user hive. Reads search the current
 * user hive before the local machine hive and each view in turn, then retry with the path under
 * WOW6432Node. The first hit is returned wrapped in MsiInstallerRegKey, together with the key name
 * and view it came from. A separate helper removes an auto-start entry from the current user's Run
 * key.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace PT_Installer_Shared
{
    /// <summary>
    /// Reads and writes the installer's values under SOFTWARE\LORRATO\SecureBoxSync across hives
    /// and registry views.
    /// </summary>
    public static class PT_Installer_WinRegistry
    {
        public const string MSIRegistryPath = @"SOFTWARE\LORRATO\SecureBoxSync";
        public const string regKeyVersion = "Version";
        public const string regKeyInstalledLocation = "InstallLocation";
        public const string regKeyMsiFeatureIconOverlay = "MsiFeatureIconOverlay";
        public const string regKeyMsiFeatureTalreRa = "MsiFeatureTalreRa";

        /// <summary>
        /// Default and Registry32 are always included, and Registry64 only on a 64-bit OS. There,
        /// Default matches one of the explicit views, so callers may visit the same physical key
        /// twice; repeated writes and first-hit reads both tolerate this.
        /// </summary>
        internal static IEnumerable<RegistryView> GetRegistryViews()
        {
            var registryViews = new List<RegistryView>() {
                RegistryView.Default,
                RegistryView.Registry32
            };
            if (Environment.Is64BitOperatingSystem) {
                registryViews.Add(RegistryView.Registry64);
            }

            return registryViews;
        }

        /// <summary>
        /// The value is written in every view, and the subkey is created where missing. It is
        /// stored as its ToString text, so 1 becomes "1" and null becomes an empty string.
        /// </summary>
        public static void SetMSIRegistry(string key, object value)
        {
            if(string.IsNullOrEmpty(key)) {
                new ArgumentNullException(nameof(key));
            }

            var registryViews = GetRegistryViews();
            var registryHives = new List<RegistryHive>();
            registryHives.Add(RegistryHive.LocalMachine);
            foreach (var hive in registryHives) {
                foreach (var view in registryViews) {
                    using (RegistryKey openRegKey = RegistryKey.OpenBaseKey(hive, view)) {
                        using (RegistryKey secureBoxRegKey = openRegKey.CreateSubKey(MSIRegistryPath, true)) {
                            if (secureBoxRegKey != null) {
                                secureBoxRegKey.SetValue(key, value == null ? string.Empty : value.ToString());
                                secureBoxRegKey.Close();
                            }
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
        /// Writes only to the current user hive in the default view, creating the subkey if needed,
        /// with the same string conversion as SetMSIRegistry.
        /// </summary>
        public static void SetProductRegistry(string key, object value)
        {
            using (RegistryKey secureBoxRegKey = OpenRegKeyForWrite()) {
                secureBoxRegKey?.SetValue(key, value == null ? string.Empty : value.ToString());
                secureBoxRegKey.Close();
            }
        }

        /// <summary>
        /// Returns null for an empty key name or when no location holds the value. The search order
        /// is current user, then local machine, and within each hive Default, Registry32, then
        /// Registry64. The first view holding a non-null value wins, and both loops stop.
        /// </summary>
        public static MsiInstallerRegKey OpenRegKeyForRead(string key, string msiRegistryPath = MSIRegistryPath)
        {
            if (string.IsNullOrEmpty(key)) {
                return null;
            }

            var registryViews = GetRegistryViews();
            var registryHives = new List<RegistryHive>();
            registryHives.Add(RegistryHive.CurrentUser);
            registryHives.Add(RegistryHive.LocalMachine);
            MsiInstallerRegKey msiInstallerReg = null;
            foreach (var hive in registryHives) {
                foreach (var view in registryViews) {
                    using (RegistryKey openRegKey = RegistryKey.OpenBaseKey(hive, view)) {
                        using (RegistryKey secureBoxRegKey = openRegKey.OpenSubKey(msiRegistryPath)) {
                            if (secureBoxRegKey != null) {
                                var regValue = secureBoxRegKey.GetValue(key);
                                if (regValue != null) {
                                    msiInstallerReg = new MsiInstallerRegKey(secureBoxRegKey.Name, secureBoxRegKey.View, regValue);
                                }
                            }
                        }
                    }
                    if (msiInstallerReg != null) break;
                }
                if (msiInstallerReg != null) break;
            }

			// If the loops found nothing, the current user key and then the local machine key are
			// tried again through the Registry static roots.
			if (msiInstallerReg == null) {
				using (RegistryKey secureBoxRegKey = Registry.CurrentUser.OpenSubKey(msiRegistryPath)) {
                    if (secureBoxRegKey != null) {
                        var regValue = secureBoxRegKey.GetValue(key);
                        if (regValue != null) {
                            msiInstallerReg = new MsiInstallerRegKey(secureBoxRegKey.Name, secureBoxRegKey.View, regValue);
                        }
                    }
				}
			}

            if (msiInstallerReg == null) {
				using (RegistryKey secureBoxRegKey = Registry.LocalMachine.OpenSubKey(msiRegistryPath)) {
					if (secureBoxRegKey != null) {
                        var regValue = secureBoxRegKey.GetValue(key);
                        if (regValue != null) {
                            msiInstallerReg = new MsiInstallerRegKey(secureBoxRegKey.Name, secureBoxRegKey.View, regValue);
                        }
					}
				}
			}

			// The last fallback rebuilds the path under WOW6432Node and recurses once. The
			// recursive call already has that segment in its path, so it cannot recurse again.
			if (msiInstallerReg == null && !msiRegistryPath.Contains("WOW6432Node")) {
				// Replace affects every occurrence, but the default path holds "SOFTWARE" once,
				// giving SOFTWARE\WOW6432Node\LORRATO\SecureBoxSync.
				string newPath = msiRegistryPath.Replace(@"SOFTWARE", @"SOFTWARE\WOW6432Node");
				// Replace is case-sensitive, so a custom path without "SOFTWARE" comes back
				// unchanged and the retry is skipped.
				if (!string.Equals(msiRegistryPath, newPath)) {
                    msiInstallerReg = OpenRegKeyForRead(key, newPath);
				}
			}

            return msiInstallerReg;
        }

        /// <summary>
        /// The stored value must be a string, because a value of another registry type would make
        /// the cast throw. A missing value yields an empty string rather than null.
        /// </summary>
        public static string GetVersionFromRegistry()
        {
            var msiRegKey = OpenRegKeyForRead(regKeyVersion);
            if (msiRegKey != null && msiRegKey.Value != null)
				return (string)msiRegKey.Value;

            return string.Empty;
		}

        /// <summary>
        /// Applies the same lookup and string rules as GetVersionFromRegistry to the install
        /// location value.
        /// </summary>
        public static string GetInstalledLocationFromRegistry()
        {
            var msiRegKey = OpenRegKeyForRead(regKeyInstalledLocation);
            if (msiRegKey != null && msiRegKey.Value != null)
                return (string)msiRegKey.Value;

            return string.Empty;
        }

        /// <summary>
        /// Only the current user's Run key is touched. A missing key returns early, and a missing
        /// value is ignored because throwOnMissingValue is false.
        /// </summary>
        public static void RemoveSelvaVoAutoStart()
        {
            const string subKeyString = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            using (RegistryKey subKey = Registry.CurrentUser.OpenSubKey(subKeyString, true)) {
                if (subKey == null) return;
                subKey.DeleteValue("SelvaVo", false);
            }
        }

        /// <summary>
        /// Holds the result of a successful read and cannot be changed after construction. Name is
        /// the full key name as the registry reports it, beginning with the hive. RegistryView is
        /// the view the key was opened through, which can be Default.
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
    }
}
