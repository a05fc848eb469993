using System;
using System.Collections.Generic;
using System.Drawing;
using Keysight.CommunicationsFabric.Protocol;
using Keysight.MobileX.AppLibrary;

namespace Keysight.MobileX.Viewer
{
    /// <summary>
    /// One mApp on the viewer's stack. Its GUI comes from the plugin at its "path", a service path
    /// "//node/i/name": the service answers the op "getGui" with {"guiXML": GUI zip bytes,
    /// "guiMd5": hex}. The system attributes are those of the root element of the GUI's
    /// res/layout/main.xml.
    /// </summary>
    public class KfMApp
    {
        public const string GET_GUI_OP = "getGui";
        public const long GuiCallTimeoutMs = 10000;
        private const string MAIN_LAYOUT = "res/layout/main.xml";
        private static readonly string[] SYSTEM_ATTRIBUTES =
            { "title", "backLabel", "messageBoxBackLabel", "defaultBackLabel", "screenOrientation" };

        private readonly ArgMap status = new ArgMap();
        private readonly HashSet<string> autoClearKeys = new HashSet<string>();

        public KfMApp(KfMApp parent)
        {
            Parent = parent;
            MAppInfo = new ArgMap();
            SystemAttributes = new ArgMap();
            GuiResources = new GuiResources(this);
        }

        public event EventHandler<SystemAttributesChangedEventArgs> SystemAttributesChanged;
        public event EventHandler<KfMAppStatusChangedEventArgs> StatusChanged;

        public KfMApp Parent { get; private set; }
        public ArgMap MAppInfo { get; private set; }
        public string Name { get { return MAppInfo.GetString("name"); } }

        /// <summary>
        /// The unpacked GUI, as GuiXmlHelpers.GetArgMapFromZip gives it.
        /// </summary>
        public ArgMap GuiInfo { get; private set; }
        public ArgMap SystemAttributes { get; private set; }
        public GuiResources GuiResources { get; private set; }
        public bool ShowBackButton { get; set; }
        public bool IsPaused { get; private set; }
        public bool IsClosed { get; private set; }
        public RectangleF LayoutSize { get; private set; }

        /// <summary>
        /// Loads the GUI from the mApp's plugin; a failure raises KfException with its error code.
        /// </summary>
        public void LoadGui(ArgMap mAppInfo)
        {
            MAppInfo = mAppInfo;
            string path = mAppInfo.GetString("path");
            ArgMap answer;
            try
            {
                Destination d = new Destination(path);
                answer = CommunicationManager.Instance.CallWait(d.DestinationNode, d.ServicePath, GET_GUI_OP,
                                                                new ArgMap(), GuiCallTimeoutMs);
            }
            catch (Exception ex)
            {
                throw new KfException(Errors.KFS_MAppUnreachable, "No GUI from " + path + ": " + ex.Message, ex);
            }

            ArgMap attrs;
            try
            {
                GuiInfo = GuiXmlHelpers.GetArgMapFromZip((byte[])answer["guiXML"]);
                attrs = GuiInfo.GetArgMap("guiXmlParsed|" + MAIN_LAYOUT + "|attrs");
            }
            catch (Exception ex)
            {
                throw new KfException(Errors.KFS_MAppGuiInvalid, "Invalid GUI from " + path + ": " + ex.Message, ex);
            }
            if (attrs == null)
                throw new KfException(Errors.KFS_MAppGuiInvalid, "No " + MAIN_LAYOUT + " in the GUI from " + path);

            GuiResources.Load(GuiInfo.GetArgMap("guiXmlParsed"));
            ArgMap changed = new ArgMap();
            foreach (string key in SYSTEM_ATTRIBUTES)
                changed[key] = attrs.GetString(key);
            SetSystemAttributes(changed);
        }

        /// <summary>
        /// Sets the attributes given (a null value removes one) and tells SystemAttributesChanged.
        /// </summary>
        private void SetSystemAttributes(ArgMap changed)
        {
            foreach (string key in changed.Keys)
                SystemAttributes[key] = changed[key];
            EventHandler<SystemAttributesChangedEventArgs> handler = SystemAttributesChanged;
            if (handler != null)
                handler(this, new SystemAttributesChangedEventArgs(changed));
        }

        /// <summary>
        /// A copy of the mApp's status.
        /// </summary>
        public ArgMap Status
        {
            get { lock (status) return new ArgMap(status); }
        }

        /// <summary>
        /// Sets one status value. With notifyHome, StatusChanged gets the whole status; an autoClear
        /// value is dropped from the status once it has been passed on so.
        /// </summary>
        public void SetMAppStatus(string key, object value, bool notifyHome, bool autoClear)
        {
            ArgMap whole;
            lock (status)
            {
                status[key] = value;
                if (autoClear)
                    autoClearKeys.Add(key);
                else
                    autoClearKeys.Remove(key);
                if (!notifyHome)
                    return;
                whole = new ArgMap(status);
                foreach (string k in autoClearKeys)
                    status.Remove(k);
                autoClearKeys.Clear();
            }
            EventHandler<KfMAppStatusChangedEventArgs> handler = StatusChanged;
            if (handler != null)
                handler(this, new KfMAppStatusChangedEventArgs(whole));
        }

        /// <summary>
        /// The mApp has no back step of its own, so the viewer handles the press.
        /// </summary>
        public virtual bool OnBackPressed()
        {
            return false;
        }

        public void LayoutView(RectangleF size)
        {
            LayoutSize = size;
        }

        public void Pause()
        {
            IsPaused = true;
        }

        public void Resume()
        {
            IsPaused = false;
        }

        public void Close()
        {
            IsClosed = true;
            GuiResources.IsVisible = false;
        }
    }
}
