using System;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.Viewer
{
    /// <summary>
    /// The mApp at the root of the viewer. GenMViewerHelper creates it by reflection from the app
    /// config's homeMAppClassName and tells it of the viewer's life cycle and of its stack.
    /// </summary>
    public interface IHomeMApp
    {
        /// <summary>
        /// initMap["IMAppInit_appControl"] is the viewer's <see cref="IAppControl"/>.
        /// </summary>
        void MAppInit(ArgMap initMap);

        /// <summary>
        /// The mApp that home shows (at least its "path"), or null to show none.
        /// </summary>
        ArgMap MAppInfo { get; }

        void MAppStart();
        void MAppResume();
        void MAppPause();
        void MAppStop();
        void MAppClose();

        /// <summary>
        /// An mApp was popped; newTopLevel is the level now on top, -1 when the stack is empty.
        /// </summary>
        void MAppPopped(int newTopLevel);

        /// <summary>
        /// The stack is back to home alone.
        /// </summary>
        void MAppActive();

        /// <summary>
        /// The status of the visible mApp changed.
        /// </summary>
        void MAppStatusChange(ArgMap status);
    }
}
