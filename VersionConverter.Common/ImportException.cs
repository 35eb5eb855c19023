/*
 * Wraps a failure on one element of an entity file, keeping the entity name and the element so
 * that the message can show the element's XML.
 */
using System;
using System.Xml.Linq;

namespace VersionConverter.Common
{
    /// <summary>An element of an entity file that could not be prepared or imported.</summary>
    public class ImportException : Exception
    {
        public ImportException(Exception innerException, string entityName, XElement element)
            : base($"Ошибка обработки \"{entityName}\": {innerException?.Message}", innerException)
        {
            EntityName = entityName;
            Element = element;
        }

        public string EntityName { get; }

        public XElement Element { get; }

        public int LineNumber { get; set; }

        public int LinePosition { get; set; }

        /// <summary>
        /// Line and position are added only when LineNumber is positive, so the default of zero
        /// means no location is shown; in both cases the element's XML follows on a new line.
        /// </summary>
        public override string Message =>
            LineNumber > 0 ? $"{base.Message} (строка {LineNumber}, позиция {LinePosition}){Environment.NewLine}{Element}" : $"{base.Message}{Environment.NewLine}{Element}";
    }
}
