/*
 * Test doubles and a harness that drive GenMViewerHelper without a device. ViewerKit creates a
 * TestOS in a temporary folder, a TestPlatform holding the app config, and the helper bound to a
 * TestView that records each show and the title, back label and orientation set. Serve offers a
 * zipped GUI as a service on the process-wide CommunicationManager, each answer held behind Gate.
 * Start runs the platform lifecycle in order. Dispose releases the gate, destroys the helper,
 * removes the subscriptions and services it left and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;
using Keysight.MobileX.Viewer;
using Tests.AppLibrary;
using Xunit;

namespace Tests.Viewer
{
    // The platform of the tests: the main thread is the caller's thread, the browser a list of URLs.
    class TestPlatform : Platform
    {
        public readonly List<string> BrowserUrls = new List<string>();

        public TestPlatform(ArgMap appConfig)
        {
            AppConfig = appConfig;
            SystemProperties["appName"] = "viewer tests";
        }

        public override void StartBrowser(string url)
        {
            lock (BrowserUrls)
                BrowserUrls.Add(url);
        }

        public override void InvokeOnMainThread(Action action)
        {
            // Runs the action at once on the calling thread, so work the helper posts to the main
            // thread completes before InvokeOnMainThread returns.
            action();
        }

        public override byte[] LoadResource(string name)
        {
            return null;
        }
    }

    // The platform's view: records what the helper shows.
    class TestView : GenMViewerHelper.IGenMViewerDelegate
    {
        /// <summary>
        /// One entry per MAppShowApp call, in call order: popApps, the app shown and the push flag;
        /// tests reach entries by count.
        /// </summary>
        public readonly List<Tuple<int, KfMApp, bool>> Shown = new List<Tuple<int, KfMApp, bool>>();
        public int PushRequests;
        public string Title, BackLabel, Orientation;

        public RectangleF LayoutSize { get { return new RectangleF(0, 0, 320, 480); } }
        public void MAppSetTitle(string title) { Title = title; }
        public void MAppSetOrientation(string orientation) { Orientation = orientation; }
        public void MAppSetBackLabel(string backButtonLabel) { BackLabel = backButtonLabel; }
        /// <summary>
        /// Approves every push but counts the requests, which shows whether a duplicate AddPlugin
        /// reached the approver.
        /// </summary>
        public bool MAppPushApprover(ArgMap destination) { PushRequests++; return true; }
        public bool MAppPopApprover() { return true; }

        public void MAppShowApp(int popApps, KfMApp appToShow, bool pushAppToShow)
        {
            lock (Shown)
                Shown.Add(Tuple.Create(popApps, appToShow, pushAppToShow));
        }

        /// <summary>
        /// Waits up to 5 s for at least count shows, failing the test otherwise, and returns the
        /// count-th, 1-based: after home and one plugin, WaitShown(2) gives the plugin's show.
        /// </summary>
        public Tuple<int, KfMApp, bool> WaitShown(int count)
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (Shown) return Shown.Count >= count; }, 5000), "shown " + count);
            lock (Shown)
                return Shown[count - 1];
        }
    }

    // The home of the tests, made by reflection from the app config; records the calls it gets.
    class RecordingHome : GenHomeMApp
    {
        public readonly List<string> Calls = new List<string>();
        public override void MAppPause() { Calls.Add("pause"); }
        public override void MAppResume() { Calls.Add("resume"); }
        public override void MAppStop() { Calls.Add("stop"); }
        public override void MAppClose() { Calls.Add("close"); }
    }

    // One viewer as a platform drives it, with its plugins served on the fabric of the test process.
    class ViewerKit : IDisposable
    {
        static readonly ICommunicationManager cm = CommunicationManager.Instance;
        /// <summary>
        /// Each kit gets its own folder for TestOS, deleted in Dispose.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        readonly Dictionary<string, ServiceNoWaitCallback> services = new Dictionary<string, ServiceNoWaitCallback>();
        /// <summary>
        /// Starts set, so services answer at once; a test that resets it makes every served plugin
        /// hold its answer until Set or 5 s pass.
        /// </summary>
        public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);
        public readonly TestView View = new TestView();
        public readonly TestPlatform Platform;
        public readonly GenMViewerHelper Helper;

        public ViewerKit(ArgMap appConfig = null)
        {
            new TestOS(dir, new TestActivity());
            Platform = new TestPlatform(appConfig ?? new ArgMap());
            Helper = new GenMViewerHelper(View);
        }

        // Serves a GUI at "//node/i/name" whose main.xml root has the attributes given.
        public string Serve(string name, string mainAttrs, string values = "")
        {
            // leaveOpen true keeps ms readable after the archive is disposed, and disposing it is
            // what writes the finished zip into ms.
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                // Null leaves out main.xml entirely, while an empty string still writes a bare
                // root element.
                if (mainAttrs != null)
                    AddEntry(zip, "res/layout/main.xml", "<LinearLayout " + mainAttrs + " />");
                AddEntry(zip, "res/values/values.xml", "<resources>" + values + "</resources>");
            }
            byte[] gui = ms.ToArray();
            ServiceNoWaitCallback svc = p =>
            {
                // Waits on Gate for at most 5 s before answering; guiMd5 is sent empty.
                Gate.Wait(5000);
                p.ResponseCallback(new ArgMap { { "guiXML", gui }, { "guiMd5", "" } });
            };
            cm.AddService(name, svc, null);
            // Kept so Dispose can remove each service with its own callback; serving a name twice
            // keeps only the last callback.
            services[name] = svc;
            // Example: name "Home1" gives //, the local node id, /i/Home1, the path form that
            // PushMApp and AddPlugin take.
            return "//" + cm.LocalNodeId + "/i/" + name;
        }

        static void AddEntry(ZipArchive zip, string name, string text)
        {
            using (var s = zip.CreateEntry(name).Open())
            {
                byte[] b = Encoding.UTF8.GetBytes(text);
                s.Write(b, 0, b.Length);
            }
        }

        public static ArgMap HomeConfig(string path)
        {
            // Nests the path under HOME_MAPP_INFO, the key the helper reads home's mApp from.
            return new ArgMap { { GenHomeMApp.HOME_MAPP_INFO, new ArgMap { { "path", path } } } };
        }

        // OnCreate, OnStart, splash done, OnResume; waits for home's mApp when there is one.
        public void Start()
        {
            // The same order a platform uses: create, start, finish the splash, then resume.
            Helper.OnCreate();
            Helper.OnStart();
            Helper.SetSplashScreenFinished();
            Helper.OnResume();
            // A first show follows only when home has mApp info, so the wait is skipped otherwise.
            if (Helper.homeMApp.MAppInfo != null)
                View.WaitShown(1);
        }

        public static void Publish(string topic, object value)
        {
            // Wraps the value twice under "value", the shape the helper's topic handlers read.
            cm.PublishLocal(topic, new ArgMap { { "value", new ArgMap { { "value", value } } } });
        }

        public void Dispose()
        {
            // Set first so no service callback is left blocking while the helper shuts down.
            Gate.Set();
            if (Helper.cm != null)
                Helper.OnDestroy();
            // mApps close asynchronously, so the stack is waited on for up to 5 s before cleanup
            // goes on.
            SpinWait.SpinUntil(() => Helper.mAppStack.IsEmpty, 5000);
            // OnDestroy keeps these two subscriptions.
            cm.RemoveLocalSubscriber("_System_Settings", Helper.systemSettingsHandler);
            cm.RemoveLocalSubscriber("_System_DeveloperMode", Helper.DeveloperModeHandler);
            // Each service is removed by name and callback so a later kit can serve the same names
            // again.
            foreach (var kv in services)
                cm.RemoveService(kv.Key, kv.Value);
            Directory.Delete(dir, true);
        }
    }
}
