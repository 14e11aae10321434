// The host's part, a console program standing in for BepInEx and the game: it loads and runs the plug-in.
// Until every file of the mod compiles, it reports which files are still left out of the build.
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string project = FindProject();
            if (project == null) { System.Console.WriteLine("src/IxleVik.csproj not found."); return 1; }
            var left = Regex.Matches(File.ReadAllText(project), "<Compile Remove=\"([^\"]+)\"");
            System.Console.WriteLine($"IxleVik: {left.Count} source files are still outside the build:");
            foreach (Match m in left) System.Console.WriteLine("  src/" + m.Groups[1].Value);
            return 0;
        }

        private static string FindProject()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string p = Path.Combine(dir.FullName, "src", "IxleVik.csproj");
                if (File.Exists(p)) return p;
            }
            return null;
        }
    }
}
