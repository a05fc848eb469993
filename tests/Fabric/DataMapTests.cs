/*
 * Tests ArgMap, ArgList and CFConvert. Pipe-separated path keys must build and read nested maps
 * and lists. Typed getters must convert strings and wrapped values or fall back to a default. The
 * file also covers deep cloning and deep adding, read-only and reference counts that reach nested
 * values, and a table of CFConvert conversions with and without defaults.
 */
using System;
using System.Collections.Generic;
using Keysight.CommunicationsFabric;
using Keysight.CommunicationsFabric.Protocol;
using Xunit;

namespace Tests.Fabric
{
    public class DataMapTests
    {
        [Fact]
        public void PathKeysBuildNestedMapsAndLists()
        {
            var m = new ArgMap();
            // Writing a path key creates each missing map along the way.
            m["a|b"] = 1;
            // The numeric segment after l makes l a list, with a map at index 0.
            m["l|0|x"] = "y";
            m["l|1"] = 2.5;

            Assert.Equal(1, m.GetArgMap("a").GetInt("b"));
            ArgList l = m.GetArgList("l");
            Assert.Equal("y", l.GetArgMap(0).GetString("x"));
            Assert.Equal(2.5, m.GetFloat64("l|1"));
            // Reading through a missing level gives null.
            Assert.Null(m["a|missing|z"]);
            // DeepKeys lists only leaf paths, and shows that the read of a|missing|z created
            // nothing.
            Assert.Equal(new[] { "a|b", "l|0|x", "l|1" }, ArgMap.DeepKeys(m));

            Assert.True(m.Remove("a|b"));
            // Removing the last key leaves a as an empty map instead of removing it.
            Assert.Empty(m.GetArgMap("a"));
        }

        [Fact]
        public void TypedGettersConvertOrFallBackToDefault()
        {
            // Strings with thousands separators, on/off words and maps that wrap a value key all
            // convert in the typed getters.
            var m = new ArgMap {
                { "i", "1,000" }, { "bad", "abc" }, { "flag", "on" }, { "wrapped", new ArgMap { { "value", 5 } } },
                { "b", true }, { "list", new ArgList { 1, 2 } }
            };
            // Assigning null removes the key, as the ContainsKey check below shows.
            m["gone"] = null;

            Assert.Equal(1000, m.GetInt("i", -1));
            Assert.Equal(-1, m.GetInt("bad", -1));
            Assert.Equal(-1, m.GetInt("missing", -1));
            Assert.Equal(0L, m.GetLong("missing"));
            Assert.True(m.GetBool("flag"));
            Assert.Equal(5, m.GetInt("wrapped"));
            Assert.Equal("true", m.GetString("b"));
            Assert.Equal("dflt", m.GetString("missing", "dflt"));
            Assert.Equal(new[] { 1, 2 }, m.GetList<int>("list"));
            Assert.False(m.ContainsKey("gone"));
            // A null element and an index past the end both give the default.
            Assert.Equal(7f, new ArgList { null }.GetFloat32(0, 7f));
            Assert.Equal(7f, new ArgList().GetFloat32(3, 7f));
        }

        [Fact]
        public void DeepCloneAndDeepAddCopyNestedValuesButShareArrays()
        {
            var arr = new double[] { 1, 2 };
            var src = new ArgMap { { "m", new ArgMap { { "k", 1 } } }, { "l", new ArgList { 1 } }, { "arr", arr } };

            // The copy constructor copies only the top level, so nested maps stay shared with src.
            var shallow = new ArgMap(src);
            ArgMap deep = src.DeepClone();
            Assert.True(deep.DeepEquals(src));
            deep["m|k"] = 2;
            deep.GetArgList("l").Add(2);
            Assert.Equal(1, src.GetInt("m|k"));
            Assert.Single(src.GetArgList("l"));
            // DeepClone copies maps and lists but keeps arrays by reference.
            Assert.Same(arr, deep["arr"]);
            Assert.Same(src["m"], shallow["m"]);

            var target = new ArgMap { { "m", new ArgMap { { "old", 1 } } }, { "l", new ArgList { 9, 9, 9 } }, { "x", 1 }, { "n", 1 } };
            // A map is merged as a copy into the existing map, a list replaces the old list, and
            // null removes the key.
            target.DeepAdd(new Dictionary<string, object> { { "m", src["m"] }, { "l", src["l"] }, { "x", null }, { "n", src["m"] } });
            Assert.Equal(1, target.GetInt("m|old"));
            Assert.Equal(1, target.GetInt("m|k"));
            Assert.NotSame(src["m"], target["m"]);
            Assert.Single(target.GetArgList("l"));
            Assert.False(target.ContainsKey("x"));
            Assert.Equal(1, target.GetInt("n|k"));   // a map replaces a value that is not a map
        }

        [Fact]
        public void ReadOnlyCountsNestAndCoverNestedMaps()
        {
            var inner = new ArgMap();
            var m = new ArgMap { { "inner", inner } };
            // Two increments need two decrements before writes are allowed again.
            m.IncrementReadOnly();
            m.IncrementReadOnly();
            Assert.Throws<NotSupportedException>(() => m["x"] = 1);
            Assert.Throws<NotSupportedException>(() => m.Remove("inner"));
            // Path writes into the nested map are refused as well, so the count reaches nested
            // maps.
            Assert.Throws<NotSupportedException>(() => m["inner|y"] = 1);
            m.DecrementReadOnly();
            // After one decrement the count is still one, so the nested map stays read-only.
            Assert.True(inner.IsReadOnly);
            m.DecrementReadOnly();
            m["inner|y"] = 1;
            Assert.Equal(1, m.GetInt("inner|y"));
            // A decrement below zero throws, and the map stays writable.
            Assert.Throws<InvalidOperationException>(() => m.DecrementReadOnly());
            Assert.False(m.IsReadOnly);
            // The shared ArgMap.Empty rejects writes.
            Assert.Throws<NotSupportedException>(() => ArgMap.Empty.Add("x", 1));
            var fixedList = new ArgMap { { "l", new List<object> { new ArgMap { { "x", 1 } } }.AsReadOnly() } };
            Assert.Equal(1, fixedList.GetInt("l|0|x"));   // a read through a list writes nothing
        }

        [Fact]
        public void ReferenceCountsReachNestedValuesAndRejectExtraRelease()
        {
            var inner = new ArgMap();
            var list = new ArgList { new ArgMap() };
            var m = new ArgMap { { "inner", inner }, { "list", list } };
            // AddReference on m also counts on inner and on the map inside list, bringing each to
            // 1.
            m.AddReference();
            ((ArgMap)list[0]).ReleaseReference();   // succeeds only because the add reached it
            ((ArgMap)list[0]).AddReference();
            // This takes inner and the list's map from 1 back to 0. The map inside the list went
            // 1, 0, 1 and then 0, so each further release below throws.
            m.ReleaseReference();
            Assert.Throws<InvalidOperationException>(() => inner.ReleaseReference());
            Assert.Throws<InvalidOperationException>(() => ((ArgMap)list[0]).ReleaseReference());
            inner.AddReference();   // a rejected release leaves the count at zero
            inner.ReleaseReference();
        }
        /// <summary>
        /// Each row gives a converter, an input and the expected result. The test's default is true
        /// for bool and -1 for the others, so -1 means the input could not be converted, as with
        /// "1.5" for int or "40000" for short. The bool rows show that "maybe" falls back to the
        /// default and that 0.4 is false while 3 is true.
        /// </summary>
        public static TheoryData<string, object, object> Conversions = new TheoryData<string, object, object> {
            { "bool", "On", true }, { "bool", "OFF", false }, { "bool", "", false }, { "bool", "2", true },
            { "bool", "0.0", false }, { "bool", 0.4, false }, { "bool", 3, true }, { "bool", "maybe", true },
            { "bool", double.NaN, false }, { "bool", 1e30, true }, { "bool", ulong.MaxValue, true },
            { "int", "1,000", 1000 }, { "int", "1.5", -1 }, { "int", 7L, 7 }, { "int", null, -1 },
            { "long", "-5", -5L }, { "long", new TimeSpan(19000000), 1L },
            { "long", new DateTime(1970, 1, 1, 0, 1, 0, DateTimeKind.Utc), 60L },
            { "short", "40000", (short)-1 }, { "short", "12", (short)12 },
            { "f64", "1e3", 1000.0 }, { "f64", 1.1f, 1.1 }, { "f64", "abc", -1.0 }, { "f64", TimeSpan.FromSeconds(1.5), 1.5 },
            { "f32", "2.5", 2.5f }, { "f32", new DateTime(1970, 1, 1, 0, 1, 0, DateTimeKind.Utc), 60f },
            { "str", true, "true" }, { "str", 1.5, "1.5" },
        };

        [Theory]
        [MemberData(nameof(Conversions))]
        public void CFConvertConvertsOrGivesDefault(string kind, object value, object expected)
        {
            // Time values convert to seconds: a TimeSpan of 19,000,000 ticks (1.9 s) gives 1 as a
            // long, and a DateTime one minute after the Unix epoch gives 60.
            object got = kind switch {
                "bool" => CFConvert.ToBool(value, true),
                "int" => CFConvert.ToInt(value, -1),
                "long" => CFConvert.ToLong(value, -1),
                "short" => CFConvert.ToShort(value, -1),
                "f64" => CFConvert.ToFloat64(value, -1),
                "f32" => CFConvert.ToFloat32(value, -1),
                _ => CFConvert.ToString(value),
            };
            Assert.Equal(expected, got);
        }

        [Fact]
        public void CFConvertWithoutDefaultThrows()
        {
            // Without a default, null throws ArgumentNullException and unreadable text throws
            // FormatException where the defaulted forms would return the default.
            Assert.Throws<ArgumentNullException>(() => CFConvert.ToInt(null));
            Assert.Throws<ArgumentNullException>(() => CFConvert.ToFloat64(null));
            Assert.Throws<FormatException>(() => CFConvert.ToInt("x"));
            Assert.Throws<FormatException>(() => CFConvert.ToBool("maybe"));
            Assert.Equal(2.5f, CFConvert.ToFloat32("2.5"));
        }
    }
}
