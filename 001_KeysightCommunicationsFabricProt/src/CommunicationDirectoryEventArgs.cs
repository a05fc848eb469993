/*
 * Event data holding a collection of manager descriptions, which is passed to an internal
 * constructor and stored in a private field through a write-only private property.
 */
using System;
using System.Collections.Generic;

namespace Keysight.CommunicationsFabric.Protocol
{
public class CommunicationDirectoryEventArgs : EventArgs
{
    private ICollection<IMManagerDescription> managers;

    internal CommunicationDirectoryEventArgs(ICollection<IMManagerDescription> managers)
    {
        Managers = managers;
    }

    private ICollection<IMManagerDescription> Managers { set { managers = value; } }
}
}
