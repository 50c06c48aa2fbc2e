using System;
using System.Runtime.CompilerServices;
using PT_Installer_Shared;

namespace IDGARDLOGIN.Core
{
    public static class LoggerIdgardLogin
    {
        /// <summary>
        /// Writes to the shared log under this program's name, with the caller's file and line.
        /// </summary>
        public static void Log(string message, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            PT_Installer_Logger.Log(message, "IDGARDLOGIN", file, line);
        }

        public static void ExceptionLog(Exception exception, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            Log(exception.ToString(), file, line);
        }
    }
}
