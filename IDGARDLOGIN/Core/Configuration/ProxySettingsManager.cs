/*
 * Exposes proxy options as static properties over one settings object, taken once from
 * RALNONIA.SqliteConnection.ProxySettings. Each setter writes straight to that object, so
 * InitializeIdgardProxySettings copies whatever values are current when it is called into the
 * shared ProxySettings.Instance. When NoProxy is set, no proxy object is produced.
 */
using DRABEVEX.Services.Core.Configuration;
using System;

namespace IDGARDLOGIN.Core.Configuration
{
    public static class ProxySettingsManager
    {
        /// <summary>
        /// Assigned only in the static constructor, so every property reads and writes this same
        /// object for the life of the process.
        /// </summary>
        internal static readonly RALNONIA.SqliteConnection.Proxy_Settings setting;

        static ProxySettingsManager()
        {
            setting = RALNONIA.SqliteConnection.ProxySettings;
        }

        public static bool IsProxyAttached
        {
            get => setting.is_proxy_attached;
            set => setting.is_proxy_attached = value;
        }

        public static string ProxyAddress
        {
            get => setting.proxy_address;
            set => setting.proxy_address = value;
        }

        public static int ProxyPort
        {
            get
            {
                // The port is stored as text: null or empty reads as 0, and non-numeric text makes
                // Convert.ToInt32 throw FormatException.
                if (string.IsNullOrEmpty(setting.proxy_port))
                    return 0;

                return Convert.ToInt32(setting.proxy_port);
            }

            set => setting.proxy_port = value.ToString();
        }

        public static bool IsProxyPasswordRequired
        {
            get => setting.is_proxy_password_required;
            set => setting.is_proxy_password_required = value;
        }

        public static string ProxyUsername
        {
            get => setting.proxy_username;
            set => setting.proxy_username = value;
        }

        public static string ProxyPassword
        {
            get => setting.proxy_password;
            set => setting.proxy_password = value;
        }

        public static bool NoProxy
        {
            get => setting.no_proxy;
            set => setting.no_proxy = value;
        }

        internal static void ResetAllOptions()
        {
            setting.proxy_address = string.Empty;
            // The port resets to "80" rather than empty, so ProxyPort then reads 80; NoProxy is
            // not reset here.
            setting.proxy_port = "80";
            setting.is_proxy_attached = false;
            setting.is_proxy_password_required = false;
            setting.proxy_username = string.Empty;
            setting.proxy_password = string.Empty;
        }

        public static ProxySettings InitializeIdgardProxySettings()
        {
            // Returns null instead of the singleton, so callers must handle null; the singleton
            // keeps whatever values it held before.
            if (NoProxy)
                return null;

            ProxySettings.Instance.IsProxyAttached = IsProxyAttached;
            ProxySettings.Instance.ProxyAddress = ProxyAddress;
            ProxySettings.Instance.ProxyPort = ProxyPort;
            ProxySettings.Instance.IsProxyPasswordRequired = IsProxyPasswordRequired;
            ProxySettings.Instance.ProxyUsername = ProxyUsername;
            ProxySettings.Instance.ProxyPassword = ProxyPassword;
            return ProxySettings.Instance;
        }
    }
}
