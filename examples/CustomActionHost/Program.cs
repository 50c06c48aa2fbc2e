using System;
using System.IO;
using System.Linq;
using iDGARDCustomAction;
using Microsoft.Deployment.WindowsInstaller;

namespace CustomActionHost
{
    /// <summary>
    /// Plays Windows Installer's part: builds a session from the command line, calls the custom
    /// action named and prints its result and the session log.
    /// Usage: CustomActionHost.exe ActionName [ProductName=..] [ProductCode=..] [APPDIR=..] [CA_APPDIR=..] [--admin]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var action = typeof(PT_CustomActions).GetMethods()
                .Where(m => m.GetCustomAttributes(typeof(CustomActionAttribute), false).Any())
                .FirstOrDefault(m => args.Length > 0 && m.Name == args[0]);
            if (action == null)
            {
                Console.Error.WriteLine("Usage: CustomActionHost.exe ActionName [Property=Value ...] [--admin]");
                Console.Error.WriteLine("Actions: " + string.Join(", ", typeof(PT_CustomActions).GetMethods()
                    .Where(m => m.GetCustomAttributes(typeof(CustomActionAttribute), false).Any()).Select(m => m.Name)));
                return 2;
            }

            var sessionLog = new StringWriter();
            var session = new Session(sessionLog);
            session.SetMode(InstallRunMode.Admin, args.Contains("--admin"));
            foreach (var pair in args.Skip(1).Where(a => a.Contains("=")).Select(a => a.Split(new[] { '=' }, 2)))
            {
                // CA_ properties reach a deferred action through CustomActionData.
                if (pair[0].StartsWith("CA_"))
                    session.CustomActionData[pair[0]] = pair[1];
                else
                    session[pair[0]] = pair[1];
            }

            var result = (ActionResult)action.Invoke(null, new object[] { session });

            Console.WriteLine("ActionResult: " + result);
            Console.WriteLine("Session log:");
            Console.Write(sessionLog);
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
