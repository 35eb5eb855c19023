/*
 * Each typed getter finds the attribute through GetAttribute and parses its text in the invariant
 * culture. It then hands the attribute and the parse result to Parse, which either throws with a
 * message from ErrorMessageHelper or returns the value. The Optional* methods check for the
 * attribute first and then call the matching Get*, so a present but malformed value still throws,
 * while TryGetBool returns false instead.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace VersionConverter.Common
{
    /// <summary>
    /// Reads typed attribute values. Get* throw a VersionConverterException when the attribute is
    /// missing or its text is not a value of the type; Optional* and TryGet* report whether the
    /// attribute is there.
    /// </summary>
    public static class XmlHelper
    {
        public static int GetInt(this XElement element, string attributeName)
        {
            return GetInt(GetAttribute(element, attributeName));
        }

        /// <summary>
        /// This overload can be given a null attribute; Parse then throws the missing-attribute
        /// error with neither a name nor an element.
        /// </summary>
        public static int GetInt(XAttribute attribute)
        {
            return Parse(attribute, int.TryParse(attribute?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value), value);
        }

        public static long GetLong(this XElement element, string attributeName)
        {
            var attribute = GetAttribute(element, attributeName);
            return Parse(attribute, long.TryParse(attribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value), value);
        }

        public static string GetString(this XElement element, string attributeName)
        {
            return GetAttribute(element, attributeName).Value;
        }

        public static bool GetBool(this XElement element, string attributeName)
        {
            var attribute = GetAttribute(element, attributeName);
            return Parse(attribute, TryParseBool(attribute.Value, out var value), value);
        }

        /// <summary>
        /// As with GetInt(XAttribute), a null attribute gives the missing-attribute error; the text
        /// is read in the invariant culture.
        /// </summary>
        public static DateTime GetTime(XAttribute attribute)
        {
            return Parse(attribute, DateTime.TryParse(attribute?.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value), value);
        }

        /// <summary>
        /// On false, the ref value keeps what the caller put there, so it acts as the default: for
        /// example, 5 with no attribute stays 5.
        /// </summary>
        public static bool OptionalGetInt(this XElement element, string attributeName, ref int value)
        {
            if (element.Attribute(attributeName) == null) return false;
            value = GetInt(element, attributeName);
            return true;
        }

        public static bool OptionalGetLong(this XElement element, string attributeName, ref long value)
        {
            if (element.Attribute(attributeName) == null) return false;
            value = GetLong(element, attributeName);
            return true;
        }

        public static bool OptionalGetBool(this XElement element, string attributeName, ref bool value)
        {
            if (element.Attribute(attributeName) == null) return false;
            value = GetBool(element, attributeName);
            return true;
        }

        /// <summary>
        /// Unlike the other Optional* methods, any text is accepted, including empty text.
        /// </summary>
        public static bool OptionalGetString(this XElement element, string attributeName, ref string value)
        {
            var attribute = element.Attribute(attributeName);
            if (attribute == null) return false;
            value = attribute.Value;
            return true;
        }

        /// <summary>False when the attribute is missing or is not a boolean.</summary>
        public static bool TryGetBool(this XElement element, string attributeName, out bool value)
        {
            value = false;
            var attribute = element.Attribute(attributeName);
            return attribute != null && TryParseBool(attribute.Value, out value);
        }

        /// <summary>
        /// An attribute with empty text still returns true.
        /// </summary>
        public static bool TryGetString(this XElement element, string attributeName, out string value)
        {
            value = element.Attribute(attributeName)?.Value;
            return value != null;
        }

        private static bool TryParseBool(string text, out bool value)
        {
            // The text is trimmed and compared case-insensitively, so " TRUE " and "1" give true
            // and "0" gives false; "yes" or null text is not a boolean.
            switch (text?.Trim().ToLowerInvariant())
            {
                case "true":
                case "1":
                    value = true;
                    return true;
                case "false":
                case "0":
                    value = false;
                    return true;
                default:
                    value = false;
                    return false;
            }
        }

        private static XAttribute GetAttribute(XElement element, string attributeName)
        {
            return element.Attribute(attributeName) ?? throw new VersionConverterException(-1,
                ErrorMessageHelper.MissingAttributeMessage(attributeName, element));
        }

        /// <summary>
        /// The null check matters only for the XAttribute overloads, because the element overloads
        /// have already passed GetAttribute, which throws first with the attribute name and the
        /// element.
        /// </summary>
        private static T Parse<T>(XAttribute attribute, bool parsed, T value)
        {
            if (attribute == null)
                throw new VersionConverterException(-1, ErrorMessageHelper.MissingAttributeMessage(null, null));
            if (!parsed)
                throw new VersionConverterException(-1, ErrorMessageHelper.WrongAttributeValueMessage(attribute, attribute.Parent));
            return value;
        }
    }
}
