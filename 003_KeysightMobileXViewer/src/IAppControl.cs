using System;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.Viewer
{
    /// <summary>
    /// What the viewer offers its home mApp, which receives it as "IMAppInit_appControl".
    /// </summary>
    public interface IAppControl
    {
        KfMApp CurrentApp { get; }
        bool IsHomeActive { get; }
        ArgMap SystemProperties { get; }
        ArgMap AppConfig { get; }

        void PushMApp(ArgMap mAppInfo);
        void PopMApp(int level = -1);
        void SetMAppStatus(KfMApp mApp, String key, Object value, bool notifyHome);
        byte[] LoadResource(string name);
        void StartWebBrowser(string url);
    }
}
