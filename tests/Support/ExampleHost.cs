// Test helper: runs the example host (example/) in a process of its own, as a player would, with
// the test's own world, pins.yaml, settings and plug-ins, and returns what it printed.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace AutoMapPins.Tests.Support
{
    internal sealed class ExampleHost : IDisposable
    {
        private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        internal readonly string Folder = Directory.CreateTempSubdirectory("amp-test").FullName;
        internal string ConfigPath => Path.Combine(Folder, "config");
        internal string PluginsPath => Path.Combine(Folder, "plugins");

        /// <summary>Installs the plug-in (and the named mod stand-ins) as a player would.</summary>
        internal ExampleHost(string world, string pins = null, string settings = null, params string[] mods)
        {
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginsPath);
            foreach (var file in Directory.GetFiles(Output("src"), "*.dll").Append(Path.Combine(Output("src"), "pins.yaml")))
                File.Copy(file, Path.Combine(PluginsPath, Path.GetFileName(file)));
            foreach (var mod in mods)
                File.Copy(Path.Combine(Output("stubs/Mods/" + mod), mod + ".dll"), Path.Combine(PluginsPath, mod + ".dll"));
            if (pins != null) File.WriteAllText(Path.Combine(PluginsPath, "pins.yaml"), pins);
            if (settings != null) File.WriteAllText(Path.Combine(ConfigPath, "AutoMapPins.cfg"), settings);
            File.WriteAllText(Path.Combine(Folder, "world.txt"), world);
        }

        private static string Output(string project) => Path.Combine(Root, project, "bin", Configuration, "net10.0");

        /// <summary>Starts the host; the caller writes its lines and reads what it prints.</summary>
        internal Process Start(params string[] options)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Folder
            };
            foreach (var argument in new[] { Path.Combine(Output("example"), "Example.dll"), "--config", ConfigPath,
                         "--plugins", PluginsPath, "--world", Path.Combine(Folder, "world.txt") }.Concat(options))
                start.ArgumentList.Add(argument);
            return Process.Start(start)!;
        }

        /// <summary>Types the lines, then quits; returns everything the host printed.</summary>
        internal string Run(string lines, params string[] options)
        {
            using var process = Start(options);
            process.StandardInput.Write(lines.Replace("\r", "") + "\nquit\n");
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(120_000)) process.Kill(true);
            return output.Result;
        }

        public void Dispose() => Directory.Delete(Folder, true);
    }
}
