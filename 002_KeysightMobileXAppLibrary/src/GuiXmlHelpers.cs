using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using Keysight.CommunicationsFabric.Protocol;
using System.Text;
using System.Security.Cryptography;

namespace Keysight.MobileX.AppLibrary
{
    /// <summary>
    /// This class exports various things that are details that host developers don't need to
    /// know about, but some of the plugin developers do.
    /// </summary>
    public static class GuiXmlHelpers
    {
        internal static string FileSuffix(string fn)
        {
            // Text after the last dot, lower case; a name with no dot gives the whole name.
            return fn.Substring(fn.LastIndexOf(".", StringComparison.Ordinal) + 1).ToLower (System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses the xml and json files.
        /// </summary>
        /// <returns>The parsed xml files.</returns>
        /// <param name="xmlFiles">Xml files.</param>
        /// <param name="isSuppressXmlException">If set to <c>true</c> is suppress xml exception. If false,
        /// throws the exception, otherwise just documents parse error as a string keyed parseError</param>
        public static ArgMap CreateParsedXmlFiles(ArgMap xmlFiles, bool isSuppressXmlException = false)
        {
            var parsedXmlFiles = new ArgMap();
            // Files other than json or xml are left out of the result.
            foreach (string fileName in xmlFiles.Keys)
            {
                string fileSuffix = FileSuffix(fileName);
                switch (fileSuffix)
                {
                    case "json":
                        using (var ms = new MemoryStream((byte[])xmlFiles[fileName]))
                        {
                            using (var sr = new StreamReader(ms, true))
                            {
                                parsedXmlFiles[fileName] = Json.DecodeToMap(sr.ReadToEnd());
                            }
                        }
                        break;
                    case "xml":
                        using (var ms = new MemoryStream((byte[])xmlFiles[fileName]))
                        {
                            try
                            {
                                parsedXmlFiles[fileName] = ArgMapXml.Decode(ms, fileName);
                            }
                            catch (XmlException e)
                            {
                                if (isSuppressXmlException)
                                {
                                    parsedXmlFiles[fileName] = new ArgMap { { "parseError", e.Message } };
                                }
                                else
                                {
                                    // Without suppression a malformed XML file stops the whole
                                    // parse.
                                    throw;
                                }
                            }
                        }
                        break;
                }
            }
            return parsedXmlFiles;
        }

        /// <summary>
        /// This turns all the image resources/gui xml files into a zip file. This zip file is
        /// then placed into the ui selector to allow the user to choose it, but primarily you
        /// also need to supply <see cref="GuiInfo"/> to the MobileXPlugin constructor.
        /// </summary>
        /// <param name="resDir">
        /// The path to the directory to include in the zip file. This must be in a format that can be
        /// transformed by replacing '/' chars with '.' chars to match the Java package definitions for
        /// these directories. For example, if your XML references "@drawable/foo", then the resource name
        /// might be Something.Droid.res.drawable.foo.png. Therefore, you'd want to pass in something like:
        /// CreateGuiZipFile("Something.Droid/res") to get the prefix of everything from the "Something.Droid"
        /// namespace and down to use for the GUI zip file.
        /// </param>
        /// <returns>The GUI zip file, suitable for writing to the mxpg project file</returns>
        public static byte[] CreateGuiZipFile(string resDir)
        {
            MemoryStream ret = new MemoryStream();
            var zs = ZipStorer.Create(ret, "");
            Regex ptn = new Regex("/([^/]+)$");
            string lookFor = resDir.Replace('/', '.');
            if (!lookFor.EndsWith("res"))
            {
                lookFor += ".res";
            }
            bool foundOne = false, rezMetaFound = false;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // no need to check dynamic assemblies!
                if (a.IsDynamic)
                    continue;
                foreach (string rezName in a.GetManifestResourceNames())
                {
                    if (rezName.Contains(lookFor))
                    {
                        rezMetaFound |= rezName.EndsWith(".metadata.json");
                        byte[] rezBytes;
                        // File name won't have the lookFor prefix, kill it
                        int start = rezName.IndexOf(lookFor, StringComparison.Ordinal) + lookFor.Length;
                        // get the type from the file extension, that is the segment
						// after the last "." - ignoring case.
						string fileSuffix = rezName.Substring(rezName.LastIndexOf(".", StringComparison.Ordinal) + 1)
							.ToLower (System.Globalization.CultureInfo.InvariantCulture);
                        // Transform all the '.' chars back into '/' chars, except for the last one
                        // which sep the filename from the ext.
                        string fileName = "res" + rezName.Substring(start).Replace('.', '/');
                        // Turns the last slash back into the extension dot, e.g.
                        // res/drawable/foo/png becomes res/drawable/foo.png.
                        fileName = ptn.Replace(fileName, ".$1");
                        using (var stream = a.GetManifestResourceStream(rezName))
                        {
							rezBytes = CommunicationUtilities.ReadAllBytes(stream);
                        }
                        using (var rezStream = new MemoryStream(rezBytes))
                        {
                            // Image formats are stored as is, since compressing them gains little;
                            // other files are deflated.
                            ZipStorer.Compression method = ".png.jpg.jpeg.gif.bmp".Contains(fileSuffix)
                                ? ZipStorer.Compression.Store
                                : ZipStorer.Compression.Deflate;
                            zs.AddStream(method, fileName, rezStream, DateTime.Now);
                        }
                        foundOne = true;
                    }
                }
                if (foundOne)
                {
                    // found all the manifests we need 
                    if (rezMetaFound)
                    {
                        // already have a valid metadata.json file
                        break;
                    }
                    // Insert a self-generated metadata.json file with the current version code
                    string curVersionCode = OS.Instance.PlatformProperties.GetString("appConfig|versionCode");
                    // With no version code no metadata is added.
                    if (string.IsNullOrEmpty(curVersionCode))
                        break;  // not available - don't force self-gen metadata
                    // Current version code is something like "23". In order to
                    // get it inserted properly we don't want quotes around the value
                    string cannedJsonMetadata = "{\"viewerRequirements\": {\"versionCode\" : {\"min\": "
                        + curVersionCode + "}}}";
                    zs.AddStream(ZipStorer.Compression.Deflate, "res/metadata.json",
                                new MemoryStream(Encoding.UTF8.GetBytes(cannedJsonMetadata)), DateTime.Now);
                    break;
                }
            }
            zs.Close();

            return ret.ToArray();
        }

        /// <summary>
        /// Extracts the GUI files from the zip file passed.
        /// </summary>
        /// <param name="defaultGuiBytes"></param>
        /// <returns>ArgMap containing arguments related to GUI.
        /// These will be merged into ArgMap parameteres passed to constructor of
        /// Keysight.MobileX.AppLibrary.MXPlugin.
        /// </returns>
        public static ArgMap GetArgMapFromZip(byte[] defaultGuiBytes)
        {
            var ret = new ArgMap();
            // The hash is taken over the whole zip and stored as lower-case hex with no dashes.
            byte[] md5Bytes = System.Security.Cryptography.MD5.Create().ComputeHash(defaultGuiBytes);
            ret["guiXML"] = defaultGuiBytes;
            ret["guiMd5"] = BitConverter.ToString(md5Bytes).Replace("-", string.Empty).ToLower (System.Globalization.CultureInfo.InvariantCulture);

            var guiXmlFiles = new ArgMap();
            var imgFiles = new ArgMap();
            var miscFiles = new ArgMap();
            var guiZipFile = ZipStorer.Open(new MemoryStream(defaultGuiBytes), FileAccess.Read);
            foreach (var file in guiZipFile.ReadCentralDir())
            {
                byte[] theFileBytes;
                using (MemoryStream ms = new MemoryStream((int)file.FileSize))
                {
                    guiZipFile.ExtractFile(file, ms);
                    ms.Seek(0, SeekOrigin.Begin);
                    theFileBytes = ms.ToArray();
                }
                InsertFileInMaps(file.FilenameInZip, theFileBytes, guiXmlFiles, imgFiles, miscFiles);
            }
            guiZipFile.Close();
            ret["guiXmlFiles"] = guiXmlFiles;
            // Throws on malformed XML, since suppression is off.
            ret["guiXmlParsed"] = CreateParsedXmlFiles(guiXmlFiles, false);
            ret["guiImgFiles"] = imgFiles;
            ret["guiMiscFiles"] = miscFiles;
            return ret;
        }

		public static void OverrideMainXml (ArgMap guiInfo, string mainXml)
		{
			var xmlFiles = guiInfo.GetArgMap ("guiXmlFiles");
			// Replaces main.xml and parses every file again so the parsed map matches.
			xmlFiles ["res/layout/main.xml"] = Encoding.UTF8.GetBytes (mainXml);
			guiInfo ["guiXmlParsed"] = CreateParsedXmlFiles (xmlFiles, false);
		}

		static void InsertFileInMaps (string fileName, byte[] fileContent, ArgMap xmlFiles, ArgMap imgFiles, ArgMap miscFiles)
        {
            string fileSuffix = FileSuffix(fileName);
            switch (fileSuffix)
            {
                case "xml":
                case "json":
                    xmlFiles[fileName] = fileContent;
                    break;

                case "png":
                case "jpg":
                case "jpeg":
                case "gif":
                case "bmp":
                    imgFiles[fileName] = fileContent;
                    break;

                // Text files are kept as bytes with the XML files and also decoded as strings in
                // the misc map.
                case "js":
                case "txt":
                case "htm":
                case "html":
                    xmlFiles[fileName] = fileContent;
                    using (var ms = new MemoryStream((byte[])xmlFiles[fileName]))
                    {
                        using (var sr = new StreamReader(ms, true))
                        {
                            miscFiles[fileName] = sr.ReadToEnd();
                        }
                    }
                    break;

                default:
                    miscFiles[fileName] = fileContent;
                    break;
            }
        }
    }
}
