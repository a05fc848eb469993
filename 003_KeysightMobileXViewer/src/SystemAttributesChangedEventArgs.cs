using System;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.Viewer
{
    public class SystemAttributesChangedEventArgs : EventArgs
    {
        public SystemAttributesChangedEventArgs(ArgMap attributes)
        {
            Attributes = attributes;
        }

        /// <summary>
        /// The attributes that changed, with their new values.
        /// </summary>
        public ArgMap Attributes { get; private set; }
    }
}
