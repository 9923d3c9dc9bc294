/*
 * Pins down what wwJsonSerializer produces. It covers the SerializerValue tree with its one-letter
 * type codes for JSON and XML, the strings from SerializeJsonValue and SerializeJsonUtcDate, and
 * formatting and validation. It also checks the values an ExceptionWrapper reports. AssertValue
 * checks the name, value and type code of one node at a time.
 */
using System;
using Westwind.WebConnection;
using Xunit;

namespace NetHelpers.Tests
{
    public class JsonTests
    {
        readonly wwJsonSerializer serializer = new wwJsonSerializer();

        static void AssertValue(SerializerValue value, string name, object expected, string type)
        {
            Assert.Equal(name, value.Name);
            Assert.Equal(expected, value.Value);
            Assert.Equal(type, value.Type);
        }

        [Fact]
        public void DeserializeJsonNet_ReadsObjectTreeWithTypeCodes()
        {
            // Members keep source order, so each index below matches one key of this literal in
            // turn.
            var result = (SerializerObjects) serializer.DeserializeJsonNet(
                @"{""name"":""Rick"",""count"":10,""price"":1.5,""active"":true,""missing"":null,
                   ""when"":""2026-01-02T03:04:05Z"",""inner"":{""city"":""Paia""},""list"":[1,""two""]}");

            var m = result.Members;
            Assert.Equal(8, m.Count);
            AssertValue(m[0], "name", "Rick", "C");
            // Integers come back as long, hence 10L; an int 10 would not be Equal to a boxed long.
            AssertValue(m[1], "count", 10L, "Y");
            AssertValue(m[2], "price", 1.5, "F");
            AssertValue(m[3], "active", true, "L");
            AssertValue(m[4], "missing", null, "X");
            // A UTC string is converted to local time, and the Kind check below confirms it is
            // marked Local rather than only shifted.
            AssertValue(m[5], "when", new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc).ToLocalTime(), "T");
            Assert.Equal(DateTimeKind.Local, ((DateTime) m[5].Value).Kind);

            var inner = Assert.IsType<SerializerObjects>(m[6]);
            Assert.Equal("inner", inner.Name);
            AssertValue(inner.Members[0], "city", "Paia", "C");

            var list = Assert.IsType<SerializerArray>(m[7]);
            Assert.Equal("list", list.Name);
            // Array elements have a null Name.
            AssertValue(list.Values[0], null, 1L, "Y");
            AssertValue(list.Values[1], null, "two", "C");
        }

        [Fact]
        public void DeserializeJsonNet_ReadsTopLevelArrayAndValue()
        {
            var array = Assert.IsType<SerializerArray>(serializer.DeserializeJsonNet(@"[{""a"":1},[true]]"));
            AssertValue(Assert.IsType<SerializerObjects>(array.Values[0]).Members[0], "a", 1L, "Y");
            AssertValue(Assert.IsType<SerializerArray>(array.Values[1]).Values[0], null, true, "L");

            AssertValue(Assert.IsType<SerializerValue>(serializer.DeserializeJsonNet("\"text\"")), null, "text", "C");
            // A top-level JSON null gives null itself, not a node with type X like the null member
            // above.
            Assert.Null(serializer.DeserializeJsonNet("null"));
        }

        [Fact]
        public void DeserializeXml_ReturnsRootElementValue()
        {
            // The root element comes back as the object. Repeated item elements become one
            // SerializerArray named item, and element text stays a string, so id 12 has type C.
            var root = (SerializerObjects) serializer.DeserializeXml("<order><id>12</id><item>a</item><item>b</item></order>");

            Assert.Equal("order", root.Name);
            AssertValue(root.Members[0], "id", "12", "C");
            var items = Assert.IsType<SerializerArray>(root.Members[1]);
            Assert.Equal("item", items.Name);
            AssertValue(items.Values[1], null, "b", "C");
        }

        [Fact]
        public void SerializeJsonValue_WritesJson()
        {
            Assert.Equal("\"a\\\"b\"", wwJsonSerializer.SerializeJsonValue("a\"b"));
            Assert.Equal("[1,2]", wwJsonSerializer.SerializeJsonValue(new[] { 1, 2 }));
        }

        [Fact]
        public void SerializeJsonUtcDate_RoundsAboveHalfSecondWithCarry()
        {
            // Rounding works on milliseconds: 30.500 stays at second 30, 30.501 goes up to 31, and
            // 10:59:59.700 carries through minute and hour to 11:00:00. With true, these
            // Unspecified values keep their clock time.
            Assert.Equal("\"2026-03-04T12:00:30Z\"",
                wwJsonSerializer.SerializeJsonUtcDate(new DateTime(2026, 3, 4, 12, 0, 30, 500), true));
            Assert.Equal("\"2026-03-04T12:00:31Z\"",
                wwJsonSerializer.SerializeJsonUtcDate(new DateTime(2026, 3, 4, 12, 0, 30, 501), true));
            Assert.Equal("\"2026-03-04T11:00:00Z\"",
                wwJsonSerializer.SerializeJsonUtcDate(new DateTime(2026, 3, 4, 10, 59, 59, 700), true));

            // With false, the Local value is converted through ToUniversalTime before it is
            // formatted.
            var local = new DateTime(2026, 3, 4, 12, 0, 30, DateTimeKind.Local);
            Assert.Equal("\"" + local.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss") + "Z\"",
                wwJsonSerializer.SerializeJsonUtcDate(local, false));
        }

        [Fact]
        public void FormatJsonAndValidateJson_GoodAndBroken()
        {
            // Output indents by two spaces and uses Environment.NewLine, with each array element
            // on its own line.
            Assert.Equal("{" + Environment.NewLine + "  \"a\": [" + Environment.NewLine + "    1" + Environment.NewLine + "  ]" + Environment.NewLine + "}",
                serializer.FormatJson("{\"a\":[1]}"));
            Assert.True(serializer.ValidateJson("{\"a\":[1]}"));

            // On broken input, FormatJson throws while ValidateJson returns false.
            Assert.ThrowsAny<Exception>(() => serializer.FormatJson("{\"a\":"));
            Assert.False(serializer.ValidateJson("{\"a\":"));
        }

        [Fact]
        public void ExceptionWrapper_ReadAsExceptionKeepsGivenValues()
        {
            var inner = new InvalidOperationException("inner");
            // Typed as Exception so the checks read the base class's Message, StackTrace, Source
            // and InnerException, which must report the constructor's arguments.
            Exception ex = new ExceptionWrapper("outer", "at Host.Method()", "HostApp", inner);

            Assert.Equal("outer", ex.Message);
            Assert.Equal("at Host.Method()", ex.StackTrace);
            Assert.Equal("HostApp", ex.Source);
            Assert.Same(inner, ex.InnerException);
        }
    }
}
