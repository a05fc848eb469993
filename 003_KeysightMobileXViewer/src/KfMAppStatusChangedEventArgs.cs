using System;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.Viewer
{
    public class KfMAppStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The mApp's whole status at the time of the change.
        /// </summary>
        public readonly ArgMap status;

        public KfMAppStatusChangedEventArgs(ArgMap status)
        {
            this.status = status;
        }
    }
}
