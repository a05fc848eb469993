using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests.Phone
{
    /// <summary>
    /// The phone viewer as its README start commands run it: the stand-in node on a free loopback port,
    /// the plugin example twice (home "Home" and "Memory") and the PhoneViewer example, each its own
    /// process, driven by typed lines.
    /// </summary>
    public class PhoneViewerTests
    {
        // A program built beside the tests, run with dotnet; its output lines kept for waiting on.
        sealed class Program : IDisposable
        {
            readonly Process process;
            readonly List<string> lines = new List<string>();

            public Program(string dll, string home, params string[] args)
            {
                var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
                psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
                foreach (string a in args)
                    psi.ArgumentList.Add(a);
                psi.Environment["HOME"] = home;
                psi.WorkingDirectory = home;
                process = Process.Start(psi);
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                process.BeginOutputReadLine();
            }

            public List<string> Lines { get { lock (lines) return lines.ToList(); } }

            /// <summary>The count-th output line starting with prefix, waiting up to 20 s for it.</summary>
            public string WaitFor(string prefix, int count = 1)
            {
                string line = null;
                Assert.True(SpinWait.SpinUntil(() => (line = Lines.Where(l => l.StartsWith(prefix, StringComparison.Ordinal)).Skip(count - 1).FirstOrDefault()) != null, 20000),
                            "no '" + prefix + "' in:\n" + string.Join("\n", Lines));
                return line;
            }

            public void Type(string line)
            {
                process.StandardInput.WriteLine(line);
                process.StandardInput.Flush();
            }

            public bool Exited(out int code)
            {
                bool exited = process.WaitForExit(15000);
                if (exited)
                    process.WaitForExit();   // the output read to its end
                code = exited ? process.ExitCode : -1;
                return exited;
            }

            public void Dispose()
            {
                try { process.Kill(true); } catch (InvalidOperationException) { }
                process.WaitForExit(5000);
                process.Dispose();
            }
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void StartsWithHome_OpenShowsPluginWithTitle_BackReturnsHome_QuitEndsCleanly()
        {
            string home = Directory.CreateTempSubdirectory().FullName;
            string port = FreePort().ToString(), url = "tcp://127.0.0.1:" + port;
            var programs = new List<Program>();
            Func<string, string[], Program> start = (dll, args) => { var p = new Program(dll, home, args); programs.Add(p); return p; };
            try
            {
                start("Node.dll", new[] { "--port", port }).WaitFor("listening");
                start("PluginExample.dll", new[] { url, "Home" }).WaitFor("running");
                string memory = Regex.Match(start("PluginExample.dll", new[] { url }).WaitFor("plugin "), "^plugin (\\S+) ").Groups[1].Value;
                Program viewer = start("PhoneViewer.dll", new[] { url });

                Assert.Equal("shows Home //<service>/i/Home", viewer.WaitFor("shows "));
                viewer.Type("open " + memory);
                viewer.WaitFor("shows ", 2);
                var lines = viewer.Lines;
                int shown = lines.IndexOf("shows Memory " + memory);
                Assert.True(shown > 0, string.Join("\n", lines));
                Assert.Equal(new[] { "title Memory", "back label Back", "orientation Portrait" }, lines.GetRange(shown - 3, 3));

                viewer.Type("back");
                Assert.Equal("shows Home //<service>/i/Home", viewer.WaitFor("shows ", 3));
                viewer.Type("quit");
                int code;
                Assert.True(viewer.Exited(out code));
                Assert.Equal(0, code);
                Assert.Equal(new[] { "OnPause", "OnStop", "OnDestroy", "ended" },
                             viewer.Lines.Where(l => l.StartsWith("On", StringComparison.Ordinal) || l == "ended").Skip(4));
            }
            finally
            {
                foreach (Program p in programs)
                    p.Dispose();
                Directory.Delete(home, true);
            }
        }
    }
}
