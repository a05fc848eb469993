/*
 * Holds shared binding-attribute key strings and a helper that resolves a color string for GUI
 * code.
 */
using System;

namespace Keysight.MobileX.Viewer
{
    /// <summary>
    /// Key strings used for binding attributes, kept as static readonly fields.
    /// </summary>
    internal static class BindingAttributes
    {
        public static readonly String PROPERTY_NAME = "name";
        public static readonly String REMOTE_PROPERTY_NAME = "propertyname";

        public static readonly String PATH = "path";

        public static readonly String MAPP = "mapp";
        public static readonly String MAPP_DEFAULT_NAME = "mapp1";
        public static readonly String DEFAULT_PARM = "defaultparm";
        public static readonly String DEFAULT = "default";
        public static readonly String Rate = "rate";
        public static readonly String DELAY_MS = "delaymilli";

        public static readonly String READ_ONLY = "readonly";
        public static readonly String WRITE_ONLY = "writeonly";

        public static readonly String DATA_MAP = "datamap";
        public static readonly String TYPE = "type";
        public static readonly String BindingTypeRemote = "remote";
        public static readonly String BindingTypeLocal = "local";
        public static readonly String BindingTypeRow = "row";

    }

    internal static class GuiHelpers
    {
        /// <summary>
        /// An empty or null value returns the default. With GuiResources the value goes to
        /// gr.GetColor, and the default is not used. Without it, KfColor parsing is tried, and the
        /// default is returned if parsing fails.
        /// </summary>
        static public uint GetColor(GuiResources gr, string value, uint defaultColor)
        {
            if (string.IsNullOrEmpty(value))
                return defaultColor;
            if (gr != null)
                return gr.GetColor(value);
            else
            {
                uint color;
                if (KfColor.TryParseColor(value, out color))
                    return color;
                else
                    return defaultColor;
            }
        }
    }
}
