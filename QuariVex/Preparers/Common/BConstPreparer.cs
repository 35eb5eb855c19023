/*
 * Copies the exported constant records from the import context's reader to its writer for the same
 * entity type, leaving out restricted names and renaming mapped ones. GetOperationsHandlers
 * exposes one named step, whose handler runs the copy inside Task.Run. Each "const" element is
 * loaded whole, checked against the two static tables and written under a "bConsts" root. Any
 * failure on an element is rethrown as ImportException, carrying the element and the reader's line
 * position.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using QuariVex.Interfaces;
using VersionConverter.Common;

namespace QuariVex.Preparers.Common
{
    /// <summary>
    /// Copies system constants across, dropping those on the restricted list and renaming those in
    /// the rename map.
    /// </summary>
    public class BConstPreparer : IImportPreparer
    {
        /// <summary>
        /// Supplies both the reader for the exported constants and the writer for the prepared
        /// ones.
        /// </summary>
        private readonly IImportContext _importContext;

        public BConstPreparer(
            IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)>
            GetOperationsHandlers()
        {
            yield return ("PrepareBConsts", PrepareBConstsAsync);
        }

        private async Task PrepareBConstsAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Подготовка констант");

            await Task.Run(() =>
            {
                // Записываем константы
                using var writer = _importContext.GetEntityWriter(ExportEntityType.BConst);

                writer.WriteStartDocument();
                // This root is written before any reading, so an export with no constants still
                // yields an empty bConsts element.
                writer.WriteStartElement("bConsts");

                using var reader = _importContext.GetEntityReader(ExportEntityType.BConst);

                while (reader.Read())
                {
                    // Every other node, including the root and whitespace, is passed over, and
                    // only elements named exactly "const" are processed.
                    if (!reader.Name.Equals("const")) continue;

                    // Loading the subtree consumes the whole element, so its child nodes are not
                    // met again by the outer loop.
                    var bConst = XElement.Load(reader.ReadSubtree());

                    try
                    {
                        var bConstName = XmlHelper.GetString(bConst, "name");

                        // Both the restricted list and the rename map match by exact,
                        // case-sensitive name.
                        if (RestrictedConsts.Contains(bConstName)) continue;
                        
                        // The restricted check above uses the old name, and renaming happens only
                        // after it. For example, "BastionACCESSFIELD" is written with the name
                        // "BASTIONACESSFIELD".
                        if (RenamedConsts.ContainsKey(bConstName))
                            bConst.SetAttributeValue("name", RenamedConsts[bConstName]);

                        bConst.WriteTo(writer);
                    }
                    catch (Exception e)
                    {
                        // The position comes from the outer reader after the element has been
                        // loaded, so it points near the failing constant rather than exactly at
                        // it.
                        IXmlLineInfo lineInfo = (IXmlLineInfo)reader;
                        throw new ImportException(e, ExportEntityType.BConst.ToString(), bConst)
                        {
                            LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition
                        };
                    }
                }

                // The root must be closed before the document is ended and the writer closed, or
                // the output is incomplete XML.
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Close();
            }, token);
        }

        /// <summary>
        /// Constants named here are never written to the import file.
        /// </summary>
        private static readonly List<string> RestrictedConsts = new List<string>()
        {
            "ELSYS_NEED_INIT_ON_START",
            "REPL_CLEAR_MODE",
            "REPL_CLEAR_PERIOD",
            "REPL_TABLENAMES",
            "Repl_Accl_Keep",
            "WEBP_ALLOWED_CATEGORIES",
            "WEBP_ALLOWED_KINDS",
            "WEBP_ALLOWED_TYPES",
            "PREALARM_TIME",
            "START_TABLE_NO",
            "LENGTH_TABLE_NO"
        };
        
        /// <summary>
        /// The new names must stay exactly as written, misspellings included, because the importer
        /// matches them literally.
        /// </summary>
        private static readonly Dictionary<string, string> RenamedConsts = new Dictionary<string, string>()
        {
            {"BastionUSERGROUP", "BASTIONUSERGROUP"},
            {"BastionPROFILEFIELD", "BASTIONPROFILEFIELD"},
            {"BastionACCESSFIELD", "BASTIONACESSFIELD"},
            {"ADSUPPORTED", "ADSUPPORRTED"}, // Watch out. Deliberately mistype.
        };
    }
}
