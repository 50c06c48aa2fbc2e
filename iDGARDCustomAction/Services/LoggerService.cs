/*
 * Forwards each message to the shared temp-file logger, tagged with this assembly's name and the
 * caller's file and line.
 */
using PT_Installer_Shared;
using System.Runtime.CompilerServices;

namespace iDGARDCustomAction.Services
{
    internal static class LoggerService
    {
        internal static void Log(string message, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            PT_Installer_Logger.Log(message, nameof(iDGARDCustomAction), file, line);
        }
    }
}
