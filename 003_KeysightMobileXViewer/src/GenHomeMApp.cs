using System;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.Viewer
{
    /// <summary>
    /// The default home mApp: it shows the mApp that the app config's "homeMAppInfo" names, for
    /// example {"path": "//node/i/Dashboard"}.
    /// </summary>
    public class GenHomeMApp : IHomeMApp
    {
        public const string HOME_MAPP_INFO = "homeMAppInfo";

        protected IAppControl AppControl { get; private set; }

        public virtual void MAppInit(ArgMap initMap)
        {
            AppControl = (IAppControl)initMap["IMAppInit_appControl"];
        }

        /// <summary>
        /// A copy, since the viewer adds the "name" to the map it pushes.
        /// </summary>
        public virtual ArgMap MAppInfo
        {
            get
            {
                ArgMap info = Platform.Instance.AppConfig.GetArgMap(HOME_MAPP_INFO);
                return info == null ? null : new ArgMap(info);
            }
        }

        public virtual void MAppStart()
        {
        }

        public virtual void MAppResume()
        {
        }

        public virtual void MAppPause()
        {
        }

        public virtual void MAppStop()
        {
        }

        public virtual void MAppClose()
        {
        }

        public virtual void MAppPopped(int newTopLevel)
        {
        }

        public virtual void MAppActive()
        {
        }

        public virtual void MAppStatusChange(ArgMap status)
        {
        }
    }
}
