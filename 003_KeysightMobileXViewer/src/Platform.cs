using System;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.Viewer
{
    /// <summary>
    /// The viewer's host: its main thread, browser, resources and configuration. The platform
    /// creates its Platform once; the newest one is the Instance.
    /// </summary>
    public abstract class Platform
    {
        public static Platform Instance { get; protected set; }

        protected Platform()
        {
            SystemProperties = new ArgMap();
            AppConfig = new ArgMap();
            Instance = this;
        }

        /// <summary>
        /// Facts of this installation: appName, displayStartupTime, startupTime.
        /// </summary>
        public ArgMap SystemProperties { get; protected set; }

        /// <summary>
        /// The app's configuration: homeMAppClassName, homeMAppClassAssembly, and
        /// homeMAppInfo for <see cref="GenHomeMApp"/>.
        /// </summary>
        public ArgMap AppConfig { get; protected set; }

        public abstract void StartBrowser(string url);

        public abstract void InvokeOnMainThread(Action action);

        public abstract byte[] LoadResource(string name);
    }
}
