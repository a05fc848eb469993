using System;

namespace Keysight.MobileX.AppLibrary
{
    /// <summary>
    /// A scheduler that drives an MPlugin's measurements (FixedScheduler, AdaptiveScheduler); the
    /// plugin works it through MPlugin.IMPluginSchedulerInternal and disposes it when it closes.
    /// </summary>
    public interface IMPluginScheduler : IDisposable
    {
    }
}
