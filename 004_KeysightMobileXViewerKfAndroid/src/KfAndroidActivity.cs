using System;
using System.Drawing;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Keysight.CommunicationsFabric.Protocol;
using Keysight.MobileX.AppLibrary;

namespace Keysight.MobileX.Viewer.KfAndroid
{
    /// <summary>
    /// The phone viewer's activity. On create it makes the platform's services, links the fabric to
    /// the node that the app config's "node" names (or the launching intent's extra "node") and
    /// creates the viewer helper; the activity's life cycle is handed on to the helper.
    /// </summary>
    public class KfAndroidActivity : AndroidActivity, GenMViewerHelper.IGenMViewerDelegate
    {
        public const string NODE_EXTRA = "node";

        private GenMViewerHelper helper;

        /// <summary>
        /// The mApp shown and the label of the back button.
        /// </summary>
        public KfMApp ShownMApp { get; private set; }
        public string BackLabel { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            new AndroidOS().MainActivity = this;
            var platform = new KfAndroidPlatform(this);
            string node = Intent?.GetStringExtra(NODE_EXTRA) ?? platform.AppConfig.GetString("node");
            RemoteConnection.Establish(node, CommunicationManager.Instance, null);
            helper = new GenMViewerHelper(this);
            helper.OnCreate();
            // There is no splash screen.
            helper.SetSplashScreenFinished();
        }

        protected override void OnStart()
        {
            base.OnStart();
            helper.OnStart();
        }

        protected override void OnResume()
        {
            base.OnResume();
            helper.OnResume();
        }

        protected override void OnPause()
        {
            helper.OnPause();
            base.OnPause();
        }

        protected override void OnStop()
        {
            helper.OnStop();
            base.OnStop();
        }

        protected override void OnDestroy()
        {
            helper.OnDestroy();
            RemoteConnection.Close();
            base.OnDestroy();
        }

        /// <summary>
        /// A press the viewer doesn't take, at home, goes to the platform, which finishes the activity.
        /// </summary>
        public override void OnBackPressed()
        {
            if (!helper.OnBackPressed())
                base.OnBackPressed();
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            helper.OnConfigurationChanged(LayoutSize);
        }

        public RectangleF LayoutSize
        {
            get { return new RectangleF(0, 0, Resources.Configuration.ScreenWidthDp, Resources.Configuration.ScreenHeightDp); }
        }

        public virtual void MAppSetTitle(string title)
        {
            Title = title;
        }

        /// <summary>
        /// An orientation the platform doesn't know, or none, leaves it to the platform.
        /// </summary>
        public virtual void MAppSetOrientation(string orientation)
        {
            ScreenOrientation o;
            RequestedOrientation = Enum.TryParse(orientation, true, out o) ? o : ScreenOrientation.Unspecified;
        }

        public virtual void MAppSetBackLabel(string backButtonLabel)
        {
            BackLabel = backButtonLabel;
        }

        public virtual void MAppShowApp(int popApps, KfMApp appToShow, bool pushAppToShow)
        {
            ShownMApp = appToShow;
        }

        public bool MAppPushApprover(ArgMap destination)
        {
            return true;
        }

        public bool MAppPopApprover()
        {
            return true;
        }
    }
}
