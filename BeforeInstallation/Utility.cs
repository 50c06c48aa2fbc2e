/*
 * Routes this program's log lines to the shared setup log, tagged with the program name and the
 * original caller's file and line.
 */
using System.Data.SQLite;
using System.Runtime.CompilerServices;
using System.Security.Principal;

namespace BeforeInstallation
{
    namespace Core
    {

        public class Utility
        {
            public static void Log(string message, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            {
                PT_Installer_Shared.PT_Installer_Logger.Log(message, "BeforeInstallation", file, line);
            }
        }
    }
}
