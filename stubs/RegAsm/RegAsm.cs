// Stand-in for RegAsm.exe, the .NET Framework's assembly registration tool, which does not exist
// here. It registers nothing: it checks that the assembly named exists, prints what it would
// register (/codebase) or unregister (/unregister), and fails on stderr when the assembly is missing.
using System;
using System.IO;
using System.Linq;

namespace RegAsmStandIn
{
    public static class RegAsm
    {
        public static int Main(string[] args)
        {
            // Switches start with "/", as an absolute path here does, so the assembly is the
            // first argument that is not one of the switches used.
            var assembly = args.FirstOrDefault(a => a != "/codebase" && a != "/unregister" && !a.StartsWith("/tlb:"));
            var unregister = args.Contains("/unregister");
            var typeLibrary = args.Where(a => a.StartsWith("/tlb:")).Select(a => a.Substring(5)).FirstOrDefault();

            if (assembly == null || !File.Exists(assembly))
            {
                Console.Error.WriteLine("RegAsm : error RA0000 : Unable to locate input assembly '" + assembly + "' or one of its dependencies.");
                return 100;
            }

            Console.WriteLine(unregister
                ? "Types un-registered successfully: " + assembly
                : "Types registered successfully with codebase: " + assembly);
            if (typeLibrary != null)
            {
                Console.WriteLine((unregister ? "Type library un-registered: " : "Type library exported: ") + typeLibrary);
            }

            return 0;
        }
    }
}
