using System;
using System.Configuration;
using System.Windows;

namespace IDGARDLOGIN
{
    /// <summary>
    /// The login program's start: puts the addresses and version from the program's settings into
    /// the application resources that LoginPage reads, and opens LoginPage.
    /// </summary>
    public class App : Application
    {
        /// <summary>A special user sees the splash screen and has the password remembered.</summary>
        public static bool isSpecialUser = Convert.ToBoolean(ConfigurationManager.AppSettings["isSpecialUser"]);

        /// <summary>Whether users who are neither ADMIN nor EMPLOYEE may sign in.</summary>
        public static bool allowGuests = Convert.ToBoolean(ConfigurationManager.AppSettings["allowGuests"]);

        [STAThread]
        public static int Main()
        {
            var app = new App();
            foreach (var key in new[] { "ClientHome", "ForgotPassword", "ClientPrivacyUrl", "Clientimpressum", "ServerVersion" })
            {
                app.Resources[key] = ConfigurationManager.AppSettings[key];
            }
            return app.Run(new LoginPage());
        }
    }
}
