/*
 * Parameters of a device stored by key, with values of type int, bool or string. Load replaces the
 * whole dictionary from either an XML element or JSON. Save always writes JSON, so text that has
 * been saved once loads back through the JSON branch. The readers convert the stored value with
 * the invariant culture and return the default only when the key is absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace VersionConverter.Common.Entities
{
    /// <summary>
    /// A device's parameters by key. Load takes the export's &lt;SpecificParams&gt; element (one child
    /// a key, its type in the "type" attribute) or the JSON that Save wrote.
    /// </summary>
    public class SpecificParams
    {
        /// <summary>
        /// Load replaces this dictionary as a whole, never merging into it, and the writers
        /// overwrite any existing key.
        /// </summary>
        private Dictionary<string, object> _values = new Dictionary<string, object>();

        public void Load(string text)
        {
            // Empty or whitespace text leaves no parameters.
            if (string.IsNullOrWhiteSpace(text))
            {
                _values = new Dictionary<string, object>();
            }
            else if (text.TrimStart().StartsWith("<"))
            {
                // Keys are the child elements' local names. A repeated child name makes
                // ToDictionary throw.
                _values = XElement.Parse(text).Elements().ToDictionary(x => x.Name.LocalName, x => FromXml(x));
            }
            else
            {
                // Json.NET gives back numbers as long and strings as string, which is why the
                // readers go through Convert.
                _values = JsonConvert.DeserializeObject<Dictionary<string, object>>(text);
            }
        }

        public string Save()
        {
            return JsonConvert.SerializeObject(_values);
        }

        public bool ReadBool(string key, bool defaultValue = false)
        {
            // A stored bool is returned as it is, and a stored string such as "True" is parsed.
            // For example, "True" gives true.
            return _values.TryGetValue(key, out var value) ? Convert.ToBoolean(value, CultureInfo.InvariantCulture) : defaultValue;
        }

        public string ReadString(string key, string defaultValue)
        {
            // Non-string values are formatted, so a stored int 5 gives "5".
            return _values.TryGetValue(key, out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : defaultValue;
        }

        public void WriteBool(string key, bool value)
        {
            _values[key] = value;
        }

        public void WriteInt(string key, int value)
        {
            _values[key] = value;
        }

        public void WriteString(string key, string value)
        {
            _values[key] = value;
        }

        private static object FromXml(XElement element)
        {
            // A missing type attribute casts to null and falls to the default case, so the value
            // stays a string.
            switch ((string)element.Attribute("type"))
            {
                case "Int32":
                    // Text that is not an integer makes int.Parse throw, and Load fails with it.
                    return int.Parse(element.Value, CultureInfo.InvariantCulture);
                case "Boolean":
                    return bool.Parse(element.Value);
                default:
                    return element.Value;
            }
        }
    }
}
