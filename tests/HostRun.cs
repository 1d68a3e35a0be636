/*
 * Starts the built host as a separate dotnet process on a temporary game dir, writes commands to
 * its standard input and collects what it prints. Each instance owns one dir, made by the
 * constructor and deleted by Dispose. Successive Run calls reuse that dir, so config saved by one
 * run is read by the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The built host, started as a process of its own on a game dir, fed commands.</summary>
    public sealed class HostRun : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps tests from sharing a game dir.
        /// </summary>
        public readonly string GameDir = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
        public string ConfigPath => Path.Combine(GameDir, "BepInEx", "config", "Quariza.Fixedheim.cfg");

        public HostRun(string config = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            if (config != null) File.WriteAllText(ConfigPath, config);
        }

        /// <summary>Runs the host over the commands and gives back every line it printed.</summary>
        public List<string> Run(params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Host.dll") + "\" \"" + GameDir + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            using Process p = Process.Start(start);
            // Standard error is read asynchronously while standard output is read synchronously;
            // reading the two one after the other could block once the unread pipe fills.
            var error = p.StandardError.ReadToEndAsync();
            foreach (string c in commands) p.StandardInput.WriteLine(c);
            // Closing standard input marks the end of the command list.
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000), "the host did not stop");
            // Any text on standard error fails the test.
            Assert.Equal("", error.Result);
            // Splitting on newline and trimming a trailing carriage return makes lines compare the
            // same on any platform; blank lines are dropped.
            return output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
        }

        public static List<string> Lines(List<string> output, string prefix) => output.Where(l => l.StartsWith(prefix)).ToList();

        public void Dispose()
        {
            // An IOException, such as from a file still held open, is ignored so that cleanup
            // never fails a test.
            try { Directory.Delete(GameDir, true); } catch (IOException) { }
        }
    }
}
