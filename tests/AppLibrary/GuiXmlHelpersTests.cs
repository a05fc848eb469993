/*
 * Checks that GuiXmlHelpers packs a res folder into a zip and reads it back as an ArgMap of raw
 * files, text files, images and parsed XML with the zip's MD5, and that main.xml can be replaced
 * and malformed XML reported. The expected bytes are the same files embedded in the test assembly.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Keysight.CommunicationsFabric.Protocol;
using Keysight.MobileX.AppLibrary;
using Xunit;

namespace Tests.AppLibrary
{
    // Sets OS.Instance, so it runs apart from the other tests of the platform.
    [Collection("Platform")]
    public class GuiXmlHelpersTests
    {
        const string ResDir = "Tests.AppLibrary.GuiRes/res";

        static byte[] Resource(string path)
        {
            // Manifest names use dots, so "res/layout/main.xml" is looked up as
            // Tests.AppLibrary.GuiRes.res.layout.main.xml; an unknown name gives a null stream and
            // CopyTo throws.
            using (var s = typeof(GuiXmlHelpersTests).Assembly.GetManifestResourceStream("Tests.AppLibrary.GuiRes." + path.Replace('/', '.')))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        [Fact]
        public void CreateGuiZipFile_PacksResFolder_AndGetArgMapFromZipReadsItBack()
        {
            // Version code 23 is the minimum written into the metadata.json made for resources
            // that have none.
            new AndroidOS().PlatformProperties["appConfig|versionCode"] = "23";

            byte[] zip = GuiXmlHelpers.CreateGuiZipFile(ResDir);
            ArgMap gui = GuiXmlHelpers.GetArgMapFromZip(zip);

            var xmlFiles = gui.GetArgMap("guiXmlFiles");
            Assert.Equal(Resource("res/layout/main.xml"), (byte[])xmlFiles["res/layout/main.xml"]);
            Assert.Equal(Resource("res/raw/help.txt"), (byte[])xmlFiles["res/raw/help.txt"]);
            // A text file is also kept as a string under guiMiscFiles.
            Assert.Equal("help\n", gui.GetArgMap("guiMiscFiles")["res/raw/help.txt"]);
            Assert.Equal(Resource("res/drawable/icon.png"), (byte[])gui.GetArgMap("guiImgFiles")["res/drawable/icon.png"]);

            var parsed = gui.GetArgMap("guiXmlParsed");
            Assert.Equal("LinearLayout", parsed.GetArgMap("res/layout/main.xml").GetString("name"));
            // No metadata.json among the resources: one is made with the platform's version code.
            Assert.Equal(23L, Convert.ToInt64(parsed.GetArgMap("res/metadata.json").GetValue("viewerRequirements|versionCode|min")));

            // guiMd5 is the lowercase hex MD5 of the zip bytes.
            Assert.Equal(Convert.ToHexString(MD5.HashData(zip)).ToLowerInvariant(), gui.GetString("guiMd5"));
            // guiXML holds the very array passed in, not a copy.
            Assert.Same(zip, gui["guiXML"]);
        }

        [Fact]
        public void OverrideMainXml_ReplacesMainXmlAndParsesAgain()
        {
            var gui = new ArgMap();
            gui["guiXmlFiles"] = new ArgMap { { "res/layout/main.xml", Encoding.UTF8.GetBytes("<LinearLayout/>") } };

            // Both the stored bytes and the parsed tree must reflect the new XML.
            GuiXmlHelpers.OverrideMainXml(gui, "<FrameLayout><Button/></FrameLayout>");

            Assert.Equal("<FrameLayout><Button/></FrameLayout>", Encoding.UTF8.GetString((byte[])gui.GetArgMap("guiXmlFiles")["res/layout/main.xml"]));
            Assert.Equal("FrameLayout", gui.GetArgMap("guiXmlParsed").GetArgMap("res/layout/main.xml").GetString("name"));
        }

        [Fact]
        public void CreateParsedXmlFiles_MalformedXml_ThrowsUnlessSuppressed()
        {
            var files = new ArgMap { { "res/layout/bad.xml", Encoding.UTF8.GetBytes("<LinearLayout><TextView></LinearLayout>") } };

            Assert.Throws<XmlException>(() => GuiXmlHelpers.CreateParsedXmlFiles(files));
            // With errors suppressed, the file gets a parseError entry instead of an exception.
            var parsed = GuiXmlHelpers.CreateParsedXmlFiles(files, true);
            Assert.False(string.IsNullOrEmpty(parsed.GetArgMap("res/layout/bad.xml").GetString("parseError")));
        }
    }
}
