/*
 * Connects to the node named on the command line, builds a memory plugin from a GUI zip and start
 * parameters, and runs it until stdin yields a line or ends. It then closes the plugin before the
 * connection.
 */
using System;
using System.Collections.Generic;
using Keysight.CommunicationsFabric.Protocol;
using Keysight.MobileX.AppLibrary;

namespace PluginExample
{
    /// <summary>
    /// A measurement plugin with one measured value, this process's working set in MB, connected to a
    /// node; a viewer opens it at the path it prints.
    /// Usage: PluginExample NODE [NAME]   (NODE like tcp://127.0.0.1:8766, NAME defaults to Memory)
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1) {
                Console.Error.WriteLine("Usage: PluginExample NODE [NAME]   (NODE like tcp://127.0.0.1:8766)");
                return 2;
            }
            string name = args.Length > 1 ? args[1] : "Memory";
            // The fixed id includes the plugin name, so instances with different names get
            // different node ids.
            ICommunicationManager cm = CommunicationManager.CreateWithFixedId("PluginExample-" + name);
            RemoteConnection.OnConnectionStatusChanged += (s, e) => Console.WriteLine("status " + e.Status);
            try {
                RemoteConnection.EstablishAndWait(15000, args[0], cm, null);
            } catch (TimeoutException e) {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            ArgMap startParameters = GuiXmlHelpers.GetArgMapFromZip(GuiXmlHelpers.CreateGuiZipFile("PluginExample/res"));
            startParameters["name"] = name;
            // With no "period" start parameter the plugin uses an AdaptiveScheduler, here with a
            // 100 ms minLoop.
            startParameters["minLoop"] = 100;
            var plugin = new MemoryPlugin(startParameters, cm);
            plugin.Start();
            // ServicePath is read only after Start, because Start creates the service it comes
            // from.
            Console.WriteLine("plugin " + plugin.ServicePath + " publishes " + name + "/workingSetMB");
            Console.WriteLine("running; press Enter to stop");
            Console.ReadLine();
            plugin.Close();
            RemoteConnection.Close();
            return 0;
        }
    }

    class MemoryPlugin : MPlugin
    {
        readonly Parameter workingSet = new Parameter("workingSetMB");

        internal MemoryPlugin(ArgMap startParameters, ICommunicationManager cm)
            : base(startParameters, cm)
        {
            // Added in the constructor so each publication sends it on topic "NAME/workingSetMB"
            // as {"value": ...}.
            Parameters.Add(workingSet);
        }

        protected override void MakeMeasurements(IList<Parameter> parameters = null)
        {
            // The only parameter is measured whatever list is given; bytes become MB at one
            // decimal, e.g. 52,428,800 bytes gives 50.0.
            workingSet.Value = Math.Round(Environment.WorkingSet / 1048576.0, 1);
        }
    }
}
