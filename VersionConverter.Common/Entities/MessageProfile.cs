/*
 * A message priority profile on its way from the export to the provider's import step. LoadFromXml
 * reads an exported priority element, and SaveToXml writes the messageProfile element of the
 * prepared file. Id is not read from the export, so it stays 0 unless it is set before saving.
 */
using System.Xml.Linq;

namespace VersionConverter.Common.Entities
{
    /// <summary>A message priority profile.</summary>
    public class MessageProfile
    {
        public int Id { get; set; }

        public int Priority { get; set; }

        public string Name { get; set; }

        public int FontColor { get; set; }

        public int BackColor { get; set; }

        public int SoundRepeat { get; set; }

        public bool ExtendedMessage { get; set; }

        public bool UseVars { get; set; }

        /// <summary>Reads an exported &lt;priority&gt; element.</summary>
        public static MessageProfile LoadFromXml(XElement element)
        {
            // Defaults for the two flags, passed by reference to OptionalGetBool.
            var extendedMessage = false;
            var useVars = false;
            element.OptionalGetBool("extendedMessage", ref extendedMessage);
            element.OptionalGetBool("useVars", ref useVars);
            // A missing name attribute becomes an empty string. The three numeric attributes are
            // read with GetInt.
            return new MessageProfile
            {
                Priority = element.GetInt("priority"),
                Name = (string)element.Attribute("name") ?? string.Empty,
                FontColor = element.GetInt("fontColor"),
                BackColor = element.GetInt("backColor"),
                SoundRepeat = element.GetInt("soundRepeat"),
                ExtendedMessage = extendedMessage,
                UseVars = useVars,
            };
        }

        /// <summary>The &lt;messageProfile&gt; element that the providers' import step reads.</summary>
        public XElement SaveToXml()
        {
            // XAttribute writes the booleans as "true" or "false", and a null Name is written as
            // empty.
            return new XElement("messageProfile",
                new XAttribute("id", Id),
                new XAttribute("name", Name ?? string.Empty),
                new XAttribute("fontColor", FontColor),
                new XAttribute("backColor", BackColor),
                new XAttribute("soundRepeat", SoundRepeat),
                new XAttribute("extendedMessage", ExtendedMessage),
                new XAttribute("useVars", UseVars),
                new XAttribute("priority", Priority));
        }
    }
}
