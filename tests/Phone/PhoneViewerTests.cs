/*
 * Runs the Node program, two plugin example processes and the PhoneViewer example together, all
 * sharing one temporary folder as HOME and working folder. The viewer is driven by lines typed to
 * its input, and its output lines are checked for what it shows, the attributes it sets and the
 * lifecycle calls on quitting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Tests.Fabric;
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
        [Fact]
        public void StartsWithHome_OpenShowsPluginWithTitle_BackReturnsHome_QuitEndsCleanly()
        {
            string home = Directory.CreateTempSubdirectory().FullName;
            string port = RemoteRun.FreePort().ToString(), url = "tcp://127.0.0.1:" + port;
            var programs = new List<Proc>();
            Func<string, string[], Proc> start = (dll, args) => { var p = new Proc(home, dll, args); programs.Add(p); return p; };
            try
            {
                start("Node.dll", new[] { "--port", port }).WaitFor("listening");
                start("PluginExample.dll", new[] { url, "Home" }).WaitFor("running");
                // The regex captures the word after "plugin " up to the next space; that plugin
                // path is what open is given and what the shows line must name.
                string memory = Regex.Match(start("PluginExample.dll", new[] { url }).WaitFor("plugin "), "^plugin (\\S+) ").Groups[1].Value;
                Proc viewer = start("PhoneViewer.dll", new[] { url });

                Assert.Equal("shows Home //<service>/i/Home", viewer.WaitFor("shows "));
                viewer.Type("open " + memory);
                viewer.WaitFor("shows ", 2);
                var lines = viewer.Lines;
                int shown = lines.IndexOf("shows Memory " + memory);
                Assert.True(shown > 0, string.Join("\n", lines));
                // The three lines just before the shows line must be the title, back label and
                // orientation set for the opened plugin.
                Assert.Equal(new[] { "title Memory", "back label Back", "orientation Portrait" }, lines.GetRange(shown - 3, 3));

                viewer.Type("back");
                Assert.Equal("shows Home //<service>/i/Home", viewer.WaitFor("shows ", 3));
                viewer.Type("quit");
                Assert.Equal(0, viewer.Exited());
                // Skip(4) drops the first four lines that begin with On or equal ended, so only
                // the shutdown order after quit is compared.
                Assert.Equal(new[] { "OnPause", "OnStop", "OnDestroy", "ended" },
                             viewer.Lines.Where(l => l.StartsWith("On", StringComparison.Ordinal) || l == "ended").Skip(4));
            }
            finally
            {
                foreach (Proc p in programs)
                    p.Dispose();
                // Deleted only after every program is disposed, because the programs ran inside
                // this folder.
                Directory.Delete(home, true);
            }
        }
    }
}
