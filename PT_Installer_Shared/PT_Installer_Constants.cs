/*
 * Holds the installer's fixed version strings and the mutable static settings shared by its parts.
 * InstalledVersion starts empty and must be assigned before any version comparison, because new
 * Version throws on an empty string.
 */
namespace PT_Installer_Shared
{
    public static class PT_Installer_Constants
    {
        public const string AppVersion = "5.5.10";

        public const string AutoUpdateVersion = "5.5.10";
        public static string InstalledVersion = string.Empty;

        //SET DEFAULT OVERLAY AS TRUE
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
