/*
 * Loads each assembly named in HandlerDlls from the executable's own folder. It creates every
 * exported, non-abstract SharpIconOverlayHandler type through its parameterless constructor and
 * prints each handler's registration name and priority. Then, for each argument, it asks every
 * handler IsMemberOf and lists those that answer 0. A missing DLL makes LoadFrom throw before any
 * path is checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SharpShell.Attributes;
using SharpShell.Interop;
using SharpShell.SharpIconOverlayHandler;

namespace OverlayHost
{
    /// <summary>
    /// Plays Explorer's part: loads the five overlay handler DLLs from its own folder and, for each
    /// path given, prints which overlays show on it.
    /// Usage: OverlayHost.exe path [path ...]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The names are given without ".dll", which is appended when each file is loaded.
        /// </summary>
        static readonly string[] HandlerDlls =
        {
            "01SecureBoxBlocked", "02SecureBoxSyncing", "03SecureBoxNotOwnerLocked", "04SecureBoxOwnerLocked", "05SecureBoxOwnerSynced"
        };

        public static int Main(string[] args)
        {
            var folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            var handlers = HandlerDlls
                .Select(dll => Assembly.LoadFrom(Path.Combine(folder, dll + ".dll")))
                .SelectMany(assembly => assembly.GetExportedTypes())
                .Where(type => typeof(SharpIconOverlayHandler).IsAssignableFrom(type) && !type.IsAbstract)
                .Select(type => (IShellIconOverlayIdentifier)Activator.CreateInstance(type))
                .ToList();

            foreach (var handler in handlers)
            {
                handler.GetPriority(out var priority);
                // Every handler type must carry RegistrationNameAttribute, because the attribute
                // lookup is dereferenced directly.
                var name = handler.GetType().GetCustomAttribute<RegistrationNameAttribute>().RegistrationName;
                Console.WriteLine($"Loaded '{name}' ({handler.GetType().Name}), priority {priority}");
            }

            foreach (var path in args)
            {
                // A path that does not exist counts as a normal file.
                var attributes = Directory.Exists(path) ? FILE_ATTRIBUTE.FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL;
                var shown = handlers.Where(h => h.IsMemberOf(path, attributes) == 0).Select(h => h.GetType().Name).ToList();
                Console.WriteLine(path + ": " + (shown.Count == 0 ? "no overlay" : string.Join(", ", shown)));
            }

            return 0;
        }
    }
}
