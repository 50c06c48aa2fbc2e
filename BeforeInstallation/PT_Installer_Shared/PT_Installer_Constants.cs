/*
 * Holds the installer's version strings as constants, plus mutable static settings that any code
 * in the process can read or change; each starts empty or false except InstallIconOverlay, which
 * starts true.
 */
namespace PT_Installer_Shared
{
    public static class PT_Installer_Constants
    {
        public const string AppVersion = @"5.5.10";
        public const string AutoUpdateVersion = @"5.5.10";

        public static string InstalledVersion = string.Empty;
        public static bool InstallIconOverlay = true;
        public static string SelvaVoLocation = string.Empty;
        public static bool MultiUser = false;
        public static bool SSOEnabled = false;
        public static bool SSO = false;
        public static bool SAML = false;
        public static bool CheckCertificate = false;
        public static string SSOUrl = string.Empty;
        public static string SAMLUrl = string.Empty;
        public static bool EnableProxy = false;
    }
}
