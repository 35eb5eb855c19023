/*
 * Builds the Russian texts for a bad or a missing XML attribute, naming the attribute and its
 * element. A null element leaves the element name empty.
 */
using System.Xml.Linq;

namespace VersionConverter.Common
{
    public static class ErrorMessageHelper
    {
        public static string WrongAttributeValueMessage(XAttribute attribute, XElement element)
        {
            return $"Недопустимое значение \"{attribute.Value}\" атрибута \"{attribute.Name}\" элемента \"{element?.Name}\"";
        }

        public static string MissingAttributeMessage(string attributeName, XElement element)
        {
            return $"Отсутствует атрибут \"{attributeName}\" элемента \"{element?.Name}\"";
        }
    }
}
