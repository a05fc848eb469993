using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.Viewer
{
    /// <summary>
    /// The resources of an mApp's GUI: the strings and colors of its res/values/*.xml files, e.g.
    /// &lt;resources&gt;&lt;string name="host"&gt;127.0.0.1&lt;/string&gt;&lt;color name="accent"&gt;#f80&lt;/color&gt;&lt;/resources&gt;.
    /// </summary>
    public class GuiResources
    {
        private const string VALUES_DIR = "res/values/";
        private const string COLOR_REF = "@color/";
        /// <summary>
        /// What GetColor gives for a value that is no color: opaque black.
        /// </summary>
        public const uint UnparsableColor = 0xFF000000;

        private static readonly Regex placeholder = new Regex(@"\{([^{}]+)\}");

        private readonly KfMApp mApp;
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        private readonly Dictionary<string, string> colors = new Dictionary<string, string>();

        public GuiResources(KfMApp mApp)
        {
            this.mApp = mApp;
        }

        /// <summary>
        /// True while the mApp is the one shown.
        /// </summary>
        public bool IsVisible { get; set; }

        /// <summary>
        /// Takes the strings and colors from guiXmlParsed, the parsed GUI files.
        /// </summary>
        internal void Load(ArgMap guiXmlParsed)
        {
            foreach (string fileName in guiXmlParsed.Keys)
            {
                if (!fileName.StartsWith(VALUES_DIR, StringComparison.Ordinal))
                    continue;
                IEnumerable children = guiXmlParsed.GetArgMap(fileName).Get("children") as IEnumerable;
                if (children == null)
                    continue;
                foreach (ArgMap e in children)
                {
                    string name = e.GetString("attrs|name");
                    if (name == null)
                        continue;
                    if ("string".Equals(e.GetString("name")))
                        strings[name] = e.GetString("text", "");
                    else if ("color".Equals(e.GetString("name")))
                        colors[name] = e.GetString("text", "").Trim();
                }
            }
        }

        /// <summary>
        /// Replaces each {key} with the mApp's string resource of that name or else its mApp info
        /// value ("name", "path" ...); a key known to neither stays as written.
        /// </summary>
        public string ParseString(string s)
        {
            if (s == null)
                return null;
            return placeholder.Replace(s, m =>
            {
                string key = m.Groups[1].Value;
                string value;
                if (strings.TryGetValue(key, out value))
                    return value;
                return mApp.MAppInfo.GetString(key) ?? m.Value;
            });
        }

        /// <summary>
        /// A color value or a reference "@color/name" to the mApp's colors, as 0xAARRGGBB; a value
        /// that is no color gives <see cref="UnparsableColor"/>.
        /// </summary>
        public uint GetColor(string value)
        {
            string resolved;
            if (value != null && value.StartsWith(COLOR_REF, StringComparison.Ordinal)
                && colors.TryGetValue(value.Substring(COLOR_REF.Length), out resolved))
                value = resolved;
            uint color;
            return KfColor.TryParseColor(value, out color) ? color : UnparsableColor;
        }
    }
}
