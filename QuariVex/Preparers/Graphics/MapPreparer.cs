/*
 * Copies exported map elements into a new mapList document. The same byte-swap formula rewrites
 * the three colour attributes colBackground, colFont and colLines, and every other attribute
 * passes through unchanged. The single step, PrepareMaps, runs on a thread-pool task. Nodes other
 * than map are skipped. Any failure while converting or writing a map is rethrown as
 * ImportException with the element and the reader position.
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

namespace QuariVex.Preparers.Graphics
{
    /// <summary>
    /// Rewrites map colours by swapping the low and high bytes of each 24-bit value.
    /// </summary>
    public class MapPreparer : IImportPreparer
    {
        /// <summary>
        /// Provides the reader for exported maps and the writer for the prepared mapList.
        /// </summary>
        private readonly IImportContext _importContext;

        public MapPreparer(IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("PrepareMaps", PrepareMapsAsync);
        }

        private async Task PrepareMapsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Подготовка планов");
            await Task.Run(() =>
            {
                using (var mapsWriter = _importContext.GetEntityWriter(ExportEntityType.Map))
                {
                    mapsWriter.WriteStartDocument();
                    mapsWriter.WriteStartElement("mapList");
                    using (var reader = _importContext.GetEntityReader(ExportEntityType.Map))
                    {
                        while (reader.Read())
                        {
                            if (!reader.Name.Equals("map")) continue;

                            var map = XElement.Load(reader.ReadSubtree());
                            try
                            {
                                var colBackground = map.GetInt("colBackground");
                                // This swaps the red and blue bytes and keeps green. For example,
                                // 0x123456 gives 0x12 + 0x3400 + 0x56*65536 = 0x563412. Bits
                                // above 24 are carried into the low byte.
                                int bgColor = colBackground / 65536 + (colBackground & 65280) + (colBackground & 255) * 65536;
                                // The swap undoes itself for 24-bit values: running 0x563412
                                // through the formula again gives 0x123456.
                                map.SetAttributeValue("colBackground", bgColor);

                                int colFont = map.GetInt("colFont");
                                // The same formula as for the background. For example, 0x0000FF
                                // (255) becomes 0xFF0000 (16711680).
                                int fontColor = colFont / 65536 + (colFont & 65280) + (colFont & 255) * 65536;
                                map.SetAttributeValue("colFont", fontColor);

                                int colLines = map.GetInt("colLines");
                                // 0 stays 0, and 0xFFFFFF (16777215) also maps to itself, since
                                // red and blue are equal.
                                int linesColor = colLines / 65536 + (colLines & 65280) + (colLines & 255) * 65536;
                                map.SetAttributeValue("colLines", linesColor);

                                // Written only after all three colours are set, so a failure on
                                // any of them keeps the map out of the output and ends the step.
                                map.WriteTo(mapsWriter);
                            }
                            catch (Exception ex)
                            {
                                // The reader has already consumed the map, so the reported
                                // position is near the element rather than at its start.
                                var lineInfo = (IXmlLineInfo) reader;
                                throw new ImportException(ex, ExportEntityType.Map.ToString(), map)
                                {
                                    LineNumber = lineInfo.LineNumber,
                                    LinePosition = lineInfo.LinePosition
                                };
                            }
                        }
                    }

                    // Closes the mapList wrapper. This is reached only when every map was
                    // converted without an exception.
                    mapsWriter.WriteEndElement();
                    mapsWriter.WriteEndDocument();
                    mapsWriter.Close();
                }
            }, token);
        }
    }
}
