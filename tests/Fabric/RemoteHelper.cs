using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;

namespace Tests.Fabric
{
    /// <summary>
    /// A program built beside the tests (the stand-in node or an example), run with dotnet, its
    /// output lines kept for waiting on. With a home folder it runs there, with HOME set to it.
    /// </summary>
    sealed class Proc : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();

        public Proc(string dll, params string[] args) : this(null, dll, args)
        {
        }

        public Proc(string home, string dll, string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (string a in args)
                psi.ArgumentList.Add(a);
            if (home != null) {
                psi.Environment["HOME"] = home;
                psi.WorkingDirectory = home;
            }
            process = new Process { StartInfo = psi };
            process.OutputDataReceived += (s, e) => {
                lock (lines) {
                    if (e.Data != null)
                        lines.Add(e.Data);
                    Monitor.PulseAll(lines);
                }
            };
            process.Start();
            process.BeginOutputReadLine();
        }

        public List<string> Lines { get { lock (lines) return lines.ToList(); } }

        /// <summary>The count-th output line starting with prefix, waiting up to 15 s for it.</summary>
        public string WaitFor(string prefix, int count = 1)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(15);
            lock (lines) {
                while (true) {
                    string line = lines.Where(l => l.StartsWith(prefix, StringComparison.Ordinal)).Skip(count - 1).FirstOrDefault();
                    if (line != null)
                        return line;
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("No '" + prefix + "' in output:\n" + string.Join("\n", lines));
                    Monitor.Wait(lines, left);
                }
            }
        }

        public void Type(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>Waits up to 15 s for the program to end, with all its output read, and gives its exit code.</summary>
        public int? Exited()
        {
            if (!process.WaitForExit(15000))
                return null;
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            try {
                process.Kill(true);
                process.WaitForExit(5000);
            } catch (InvalidOperationException) {
                // already stopped
            }
        }
    }

    /// <summary>
    /// One run against the stand-in node on a free loopback port: this process is client A (through
    /// RemoteConnection), example programs are the other clients. Dispose closes A and stops the rest.
    /// </summary>
    sealed class RemoteRun : IDisposable
    {
        public static readonly ICommunicationManager Cm = CommunicationManager.Instance;
        public readonly string Url;
        public readonly int KfPort = FreePort();
        public readonly List<ConnectionStatusEventArgs> Statuses = new List<ConnectionStatusEventArgs>();
        readonly List<Proc> procs = new List<Proc>();

        public RemoteRun()
        {
            int port = FreePort();
            Url = "tcp://127.0.0.1:" + port;
            Start("Node.dll", "--port", port.ToString(), "--user", "alice:secret", "--kfjson", KfPort.ToString()).WaitFor("listening");
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public Proc Start(string dll, params string[] args)
        {
            var p = new Proc(dll, args);
            procs.Add(p);
            return p;
        }

        /// <summary>Starts the example as a client of the node and returns it and its node id once connected.</summary>
        public Proc Example(out string nodeId, params string[] command)
        {
            Proc p = Start("FabricExample.dll", new[] { "--node", Url }.Concat(command).ToArray());
            nodeId = p.WaitFor("node ").Substring(5);
            p.WaitFor("status Connected");
            return p;
        }

        /// <summary>Connects this process (client A), recording its status changes.</summary>
        public void Establish(string url, ArgMap options)
        {
            RemoteConnection.OnConnectionStatusChanged += (s, e) => { lock (Statuses) Statuses.Add(e); };
            lock (Statuses)
                Statuses.Clear();   // drops the current status the event hands a new handler
            RemoteConnection.Establish(url, Cm, options);
        }

        public void Connect(ArgMap options = null)
        {
            Establish(Url, options);
            RemoteConnection.WaitForConnected(15000);
        }

        /// <summary>Polls cond for up to 15 s and tells whether it came true.</summary>
        public static bool WaitUntil(Func<bool> cond)
        {
            for (int i = 0; i < 150 && !cond(); i++)
                Thread.Sleep(100);
            return cond();
        }

        public void Dispose()
        {
            RemoteConnection.Close();
            foreach (Proc p in procs)
                p.Dispose();
        }
    }
}
