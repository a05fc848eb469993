using System;
using System.IO;
using Android.App;
using Android.Content;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.Viewer.KfAndroid
{
    /// <summary>
    /// The phone's host of the viewer: the activity's main thread, the browser as an activity viewing
    /// the URL, and the app's resources, which ship in this assembly; the app config is the resource
    /// appconfig.json.
    /// </summary>
    public class KfAndroidPlatform : Platform
    {
        public const string APP_CONFIG = "appconfig.json";

        private readonly Activity activity;

        public KfAndroidPlatform(Activity activity)
        {
            this.activity = activity;
            using (var config = new MemoryStream(LoadResource(APP_CONFIG)))
                AppConfig = (ArgMap)Json.Decode(config);
            SystemProperties["appName"] = AppConfig.GetString("appName");
        }

        public override void StartBrowser(string url)
        {
            activity.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)));
        }

        public override void InvokeOnMainThread(Action action)
        {
            activity.RunOnUiThread(action);
        }

        /// <summary>
        /// Null for a resource the app lacks.
        /// </summary>
        public override byte[] LoadResource(string name)
        {
            using (Stream s = typeof(KfAndroidPlatform).Assembly.GetManifestResourceStream(name))
                return s == null ? null : CommunicationUtilities.ReadAllBytes(s);
        }
    }
}
