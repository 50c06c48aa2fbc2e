using System.Configuration;

namespace DRABEVEX.Services.Core.Configurations
{
    /// <summary>
    /// The service addresses and names, read from the running program's settings (appSettings of
    /// its .config file).
    /// </summary>
    public static class ConfigManager
    {
        /// <summary>Host (and port) of the service, e.g. "localhost:8443".</summary>
        public static string DrabeVexDomain => ConfigurationManager.AppSettings["DrabeVexDomain"];

        /// <summary>The URL of the notification stream that a login opens.</summary>
        public static string LogInUrl => ConfigurationManager.AppSettings["LogInUrl"];

        public static string UserAgent => ConfigurationManager.AppSettings["UserAgent"];

        /// <summary>The service stage the program talks to ("test", "qual", "prod", ...).</summary>
        public static string Domain => ConfigurationManager.AppSettings["Domain"];

        /// <summary>The product name shown in window titles.</summary>
        public static string AppTitle => ConfigurationManager.AppSettings["AppTitle"];

        /// <summary>The product colour, as a brush text such as "#0A5FA5".</summary>
        public static string AppColor => ConfigurationManager.AppSettings["AppColor"];
    }
}
