/*
 * Copies the exported plan-image elements from the entity reader into a new mapContentList
 * document. Before each element is written, an empty or whitespace name is filled in from its
 * fileName attribute. GetOperationsHandlers offers this as one step named PrepareMapContent, which
 * runs on a thread-pool task. Nodes other than mapContent are skipped. A failure while editing or
 * writing an element is rethrown as ImportException, carrying the element and the reader's line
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

namespace QuariVex.Preparers.Graphics
{
    /// <summary>
    /// Copies plan images, giving unnamed ones their file name as a name.
    /// </summary>
    public class MapContentPreparer : IImportPreparer
    {
        /// <summary>
        /// Provides both the reader for the exported MapContent entity and the writer for its
        /// prepared output.
        /// </summary>
        private readonly IImportContext _importContext;

        public MapContentPreparer(IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("PrepareMapContent", PrepareMapContentAsync);
        }

        private async Task PrepareMapContentAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Подготовка изображений планов");
            // The token is only handed to Task.Run, so cancellation can stop the work from
            // starting but is not checked while elements are copied.
            await Task.Run(() =>
            {
                using (var writer = _importContext.GetEntityWriter(ExportEntityType.MapContent))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("mapContentList");
                    using (var reader = _importContext.GetEntityReader(ExportEntityType.MapContent))
                    {
                        while (reader.Read())
                        {
                            if (!reader.Name.Equals("mapContent")) continue;

                            // ReadSubtree limits the load to the current mapContent element and
                            // its children.
                            var mapContent = XElement.Load(reader.ReadSubtree());
                            try
                            {
                                // Both whitespace-only and absent names fall back to fileName.
                                if (string.IsNullOrWhiteSpace(mapContent.GetString("name")))
                                {
                                    mapContent.SetAttributeValue("name",mapContent.GetString("fileName"));
                                }

                                mapContent.WriteTo(writer);
                            }
                            catch (Exception ex)
                            {
                                // The reader has already consumed the element at this point, so
                                // the reported position is near the failing element rather than at
                                // its start.
                                var lineInfo = (IXmlLineInfo) reader;
                                throw new ImportException(ex, ExportEntityType.MapContent.ToString(), mapContent)
                                {
                                    LineNumber = lineInfo.LineNumber,
                                    LinePosition = lineInfo.LinePosition
                                };
                            }
                        }
                    }

                    // Closes the mapContentList wrapper opened before the loop. This is reached
                    // only if every element was copied without an exception.
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Close();
                }
            }, token);
        }
    }
}
