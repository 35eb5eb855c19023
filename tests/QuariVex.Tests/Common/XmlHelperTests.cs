/*
 * Checks XmlHelper's attribute readers in both their static and extension-method forms. The
 * required getters throw VersionConverterException on a missing or unparseable attribute. The
 * Optional getters leave the ref value alone when the attribute is absent, and the Try getters
 * report success as a bool.
 */
using System.Xml.Linq;
using VersionConverter.Common;
using Xunit;

namespace QuariVex.Tests.Common
{
    public class XmlHelperTests
    {
        private static readonly XElement Element = XElement.Parse(
            "<device sdn='12' cardNo='4294967296' visible='true' active='0' name='Дверь' bad='x1' time='2020-01-02T08:30:00' />");

        [Fact]
        public void ConvertsAttributesInBothCallForms()
        {
            Assert.Equal(12, XmlHelper.GetInt(Element, "sdn"));
            Assert.Equal(12, Element.GetInt("sdn"));
            Assert.Equal(12, XmlHelper.GetInt(Element.Attribute("sdn")));
            // 4294967296 is 2^32, one past the uint range, so only a 64-bit read can hold it.
            Assert.Equal(4294967296L, Element.GetLong("cardNo"));
            Assert.True(Element.GetBool("visible"));
            // active='0' reads as false, so GetBool accepts digits as well as words.
            Assert.False(XmlHelper.GetBool(Element, "active"));
            Assert.Equal("Дверь", Element.GetString("name"));
            Assert.Equal(new System.TimeSpan(8, 30, 0), XmlHelper.GetTime(Element.Attribute("time")).TimeOfDay);
        }

        [Fact]
        public void MissingOrBadValuesRaiseConverterErrors()
        {
            // The message names the missing attribute, and for a bad value it carries the value
            // itself.
            Assert.Contains("address", Assert.Throws<VersionConverterException>(() => Element.GetInt("address")).Message);
            Assert.Contains("x1", Assert.Throws<VersionConverterException>(() => Element.GetInt("bad")).Message);
            // Text that is neither a number nor a boolean word fails the boolean read.
            Assert.Throws<VersionConverterException>(() => XmlHelper.GetBool(Element, "name"));
            // An empty attribute value counts as bad, not as zero.
            Assert.Throws<VersionConverterException>(() => XmlHelper.GetInt(XElement.Parse("<a v=''/>").Attribute("v")));
        }

        [Fact]
        public void OptionalAndTryFormsTellWhetherTheAttributeIsThere()
        {
            var address = 7;
            Assert.False(Element.OptionalGetInt("address", ref address));
            Assert.Equal(7, address);
            Assert.True(XmlHelper.OptionalGetInt(Element, "sdn", ref address));
            Assert.Equal(12, address);
            // Try forms return false on a value that cannot be parsed rather than throwing.
            Assert.False(Element.TryGetBool("name", out _));
            Assert.True(XmlHelper.TryGetString(Element, "name", out var name));
            Assert.Equal("Дверь", name);
            // Optional forms throw when the attribute exists but cannot be parsed; they tolerate
            // only its absence.
            Assert.Throws<VersionConverterException>(() => { var v = 0L; XmlHelper.OptionalGetLong(Element, "bad", ref v); });
        }
    }
}
