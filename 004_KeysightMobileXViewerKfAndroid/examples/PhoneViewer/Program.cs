using System;
using Android.App;
using Android.Content;
using Keysight.CommunicationsFabric.Protocol;
using Keysight.MobileX.Viewer;
using Keysight.MobileX.Viewer.KfAndroid;

namespace PhoneViewer
{
    /// <summary>
    /// Plays the phone platform for the viewer's activity through the platform stand-in: starts the
    /// activity, prints what its view is given and takes what a user does as typed lines:
    ///   open PATH    opens a plugin's mApp, PATH like //PluginExample-Memory/i/Memory
    ///   browse URL   asks for a web page, as an mApp does
    ///   back         presses the back button
    ///   quit         (or end of input) ends the activity
    /// Usage: PhoneViewer [NODE]   (NODE like tcp://127.0.0.1:8766; the app config's node by default)
    /// </summary>
    public static class Program
    {
        static readonly Instrumentation platform = new Instrumentation();

        public static int Main(string[] args)
        {
            // The platform gives the app its own folder, where AndroidOS keeps the settings.
            Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
            PhoneView activity = null;
            platform.RunOnMainSync(() =>
            {
                activity = new PhoneView();
                activity.Intent = new Intent("android.intent.action.MAIN");
                if (args.Length > 0)
                    activity.Intent.PutExtra(KfAndroidActivity.NODE_EXTRA, args[0]);
            });
            Step("OnCreate", () => platform.CallActivityOnCreate(activity, null));
            Step("OnStart", () => platform.CallActivityOnStart(activity));
            Step("OnResume", () => platform.CallActivityOnResume(activity));

            string line;
            while (!activity.IsFinishing && (line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                string command = words.Length > 0 ? words[0] : "";
                if (command == "open" && words.Length > 1)
                    Tap("AddPlugin", words[1]);
                else if (command == "browse" && words.Length > 1)
                    Tap("MAppShowBrowserURL", words[1]);
                else if (command == "back")
                    Step("OnBackPressed", activity.OnBackPressed);
                else
                    Console.WriteLine("commands: open PATH | browse URL | back | quit");
            }

            Step("OnPause", () => platform.CallActivityOnPause(activity));
            Step("OnStop", () => platform.CallActivityOnStop(activity));
            Step("OnDestroy", () => platform.CallActivityOnDestroy(activity));
            Console.WriteLine("ended");
            return 0;
        }

        static void Step(string name, Action call)
        {
            platform.RunOnMainSync(() =>
            {
                Console.WriteLine(name);
                call();
            });
        }

        /// <summary>
        /// What a tap in an mApp's GUI publishes on the viewer's local topic.
        /// </summary>
        static void Tap(string topic, string value)
        {
            var payload = new ArgMap();
            payload["value"] = new ArgMap { { "value", value } };
            CommunicationManager.Instance.PublishLocal(topic, payload);
        }
    }

    /// <summary>
    /// The activity's screen: prints what the view is given.
    /// </summary>
    class PhoneView : KfAndroidActivity
    {
        public override void MAppSetTitle(string title)
        {
            base.MAppSetTitle(title);
            Console.WriteLine("title " + Title);
        }

        public override void MAppSetBackLabel(string backButtonLabel)
        {
            base.MAppSetBackLabel(backButtonLabel);
            Console.WriteLine("back label " + BackLabel);
        }

        public override void MAppSetOrientation(string orientation)
        {
            base.MAppSetOrientation(orientation);
            Console.WriteLine("orientation " + RequestedOrientation);
        }

        public override void MAppShowApp(int popApps, KfMApp appToShow, bool pushAppToShow)
        {
            base.MAppShowApp(popApps, appToShow, pushAppToShow);
            Console.WriteLine("shows " + ShownMApp.Name + " " + ShownMApp.MAppInfo.GetString("path"));
        }

        public override void StartActivity(Intent intent)
        {
            base.StartActivity(intent);
            Console.WriteLine("browser " + intent.Data);
        }
    }
}
