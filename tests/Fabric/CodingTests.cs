/*
 * Round-trips values through the fabric's coders. JSON is checked for nested maps, lists, escapes
 * and numbers, and malformed JSON must be rejected. ArgMapXml is checked for how it maps XML into
 * nested ArgMaps. LxiBinaryObjectCoder is checked for each value and array type, for large
 * collections, for the big-endian option, and for a payload large enough to need the 64-bit length
 * form.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Keysight.CommunicationsFabric.Protocol;
using Xunit;

namespace Tests.Fabric
{
    public class CodingTests
    {
        [Fact]
        public void JsonEncodeAndDecodeRoundTrip()
        {
            // The string holds a quote, a backslash, a newline, a tab, a control character and a
            // non-ASCII letter, each of which the encoder must escape or carry through.
            var m = new ArgMap {
                { "s", "q\" b\\ n\n t\t u\u0001 é" }, { "l", 12345678901L }, { "d", 0.1 }, { "neg", -2.5e-7 },
                { "t", true }, { "f", false }, { "list", new ArgList { 1L, "x", null, new ArgList() } },
                { "m", new ArgMap { { "k", new ArgMap() } } }
            };
            // Both the default encoding and the one made with the extra argument 2 must decode to
            // an equal map.
            foreach (string json in new[] { Json.Encode(m), Json.Encode(m, 2) }) {
                var back = (ArgMap)Json.DecodeToMap(json);
                Assert.True(back.DeepEquals(m), json);
            }
            // An int array encodes as a plain JSON array.
            Assert.Equal("{\"a\":[1,2]}", Json.Encode(new ArgMap { { "a", new[] { 1, 2 } } }));
            // A UTC DateTime encodes as a quoted string with milliseconds and a +00:00 offset.
            Assert.Equal("\"2020-05-06T07:08:09.123+00:00\"", Json.Encode(new DateTime(2020, 5, 6, 7, 8, 9, 123, DateTimeKind.Utc)));
            // Decoding from a stream skips the leading space and reads the literal regardless of
            // case.
            Assert.Equal(true, Json.Decode(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(" TRUE"))));
        }

        [Theory]
        [InlineData("{\"a\" 1}")]
        [InlineData("{\"a\":1 \"b\":2}")]
        [InlineData("[1 2]")]
        [InlineData("{\"a\":tru}")]
        [InlineData("{\"a\":@}")]
        public void JsonDecodeOfMalformedInputThrows(string json)
        {
            // Assert.Throws needs the exact type, so each input (a missing colon or comma, a
            // cut-off literal or a stray character) must throw SystemException itself.
            Assert.Throws<SystemException>(() => Json.DecodeToMap(json));
        }

        [Fact]
        public void ArgMapXmlDecodesElementsAttributesTextAndComments()
        {
            ArgMap root = ArgMapXml.Decode("<?xml version=\"1.0\"?><!--c0--><root a=\"1\"><item id=\"x\">hi</item><!--note--><empty/><last/></root>", "f.xml");

            Assert.Equal("root", root.GetString("name"));
            Assert.Equal("1", root.GetString("attrs|a"));
            // _xid numbers nodes in document order, starting at 1 for root. The inner comment
            // counts as a node, so the children get 2 to 5.
            Assert.Equal(1, root.GetInt("_xid"));
            Assert.Equal("f.xml", root.GetString("_xfile"));
            var children = root.GetList<ArgMap>("children");
            // A comment inside an element becomes a child named XmlComment, with the comment body
            // as its text.
            Assert.Equal(new[] { "item", "XmlComment", "empty", "last" }, children.Select(c => c.GetString("name")));
            Assert.Equal("hi", children[0].GetString("text"));
            Assert.Equal("x", children[0].GetString("attrs|id"));
            Assert.Equal("note", children[1].GetString("text"));
            Assert.Equal(new[] { 2, 3, 4, 5 }, children.Select(c => c.GetInt("_xid")));
            // Text that cannot be parsed gives an empty map rather than an exception.
            Assert.Empty(ArgMapXml.Decode("<not xml"));
            var commentsOnly = XmlReader.Create(new StringReader("<!--a--><!--b-->"), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
            // This runs on a task with a five-second limit, so a decode that never ends on input
            // without an element fails the test instead of hanging it.
            Assert.True(System.Threading.Tasks.Task.Run(() => Assert.Empty(ArgMapXml.Decode(commentsOnly, null))).Wait(5000));
        }

        [Fact]
        public void LxiBinaryRoundTripKeepsValuesAndTypes()
        {
            // Covers each scalar width, empty and non-ASCII strings, a 300-character string, typed
            // arrays with none, one and many elements, and nested lists and maps.
            var m = new ArgMap {
                { "i", 42 }, { "l", -5000000000L }, { "s16", (short)-3 }, { "u8", (byte)200 }, { "sb", (sbyte)-7 },
                { "d", 3.25 }, { "f", 1.5f }, { "t", true }, { "str", "abc" }, { "utf", "größe" }, { "empty", "" },
                { "long", new string('x', 300) }, { "bytes", new byte[] { 1, 2, 250 } }, { "dbl", new[] { 1.5, -2.0 } },
                { "ints", new[] { 7, -8 } }, { "bools", new[] { true, false, true, true, false, false, false, false, true } },
                { "strs", new[] { "a", "", "é" } }, { "one", new[] { 9.0 } }, { "none", new int[0] },
                { "list", new ArgList { 1, "two", null, new ArgMap { { "k", 1L } } } }, { "map", new ArgMap() },
            };
            // AddTicks(4567) adds precision below a millisecond, which the decoded time must keep.
            var when = new DateTime(2020, 5, 6, 7, 8, 9, 123, DateTimeKind.Utc).AddTicks(4567);
            IObjectCoder coder = new LxiBinaryObjectCoder();
            m["when"] = when;
            var stream = new MemoryStream();
            coder.Encode(stream, m);
            stream.Position = 0;
            var back = (ArgMap)coder.Decode(stream);

            Assert.Equal(m.Keys.OrderBy(k => k), back.Keys.OrderBy(k => k));
            // The time is checked separately below because the decoded DateTime is compared only
            // after ToUniversalTime.
            foreach (string key in m.Keys.Where(k => k != "when"))
                Assert.True(CommunicationUtilities.DeepEquals(new ArgMap { { key, m[key] } }, new ArgMap { { key, back[key] } }), key);
            Assert.Equal(when, ((DateTime)back["when"]).ToUniversalTime());
            // The signed byte and the one-element double array must come back as their exact
            // types.
            Assert.IsType<sbyte>(back["sb"]);
            Assert.IsType<double[]>(back["one"]);
        }

        [Fact]
        public void LxiBinaryRoundTripOfLargeMapsListsAndArrays()
        {
            var m = new ArgMap();
            var list = new ArgList();
            for (int i = 0; i < 300; i++) {
                m["k" + i] = i;
                list.Add((long)i);
            }
            m["list"] = list;
            m["big"] = Enumerable.Range(0, 5000).Select(i => i * 0.5).ToArray();

            // 300 map keys, a 300-item list and 5000 doubles go through the static byte-array
            // helpers.
            ArgMap back = LxiBinaryObjectCoder.ArgMapFromBytes(LxiBinaryObjectCoder.EncodeToBytes(m));

            Assert.True(back.DeepEquals(m));
            // A list can be the top-level value as well as a map.
            var top = (ArgList)new LxiBinaryObjectCoder().Decode(new MemoryStream(new LxiBinaryObjectCoder().Encode(list)));
            Assert.Equal(list, top);

            var bigEndian = new LxiBinaryObjectCoder();
            bigEndian.SetOptions(new ArgMap { { "lxiBigEndian", true } });
            // A coder with default options must decode what the big-endian coder wrote.
            Assert.True(new LxiBinaryObjectCoder().DecodeToArgMap(bigEndian.Encode(m)).DeepEquals(m));

            var huge = new byte[1 << 30];   // a length of 2^30 takes the 64-bit length form
            huge[huge.Length - 1] = 7;
            // Capacity for the 2^30-byte array plus some extra room is reserved up front.
            var hugeStream = new MemoryStream(huge.Length + 100);
            new LxiBinaryObjectCoder().Encode(hugeStream, new ArgMap { { "huge", huge } });
            hugeStream.Position = 0;
            var hugeBack = (Array)((ArgMap)new LxiBinaryObjectCoder().Decode(hugeStream))["huge"];
            Assert.Equal(huge.Length, hugeBack.Length);
            // Only the length and the last byte are compared; a short read would show at the end
            // of the array.
            Assert.Equal(7, Convert.ToInt32(hugeBack.GetValue(huge.Length - 1)));
        }
    }
}
