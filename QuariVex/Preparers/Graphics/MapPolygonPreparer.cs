/*
 * Filters the exported map polygons for the import, keeping only those attached to a map device
 * that the map device context lists as inserted. Each mapPolygon element is read from the
 * MapPolygon source, and if its mapDevId is in that list, it is copied unchanged into a new
 * mapPolygonList document; all others are dropped. Failures are rethrown as ImportException with
 * the element and its source position.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using QuariVex.Interfaces;
using QuariVex.Interfaces.Contexts;
using VersionConverter.Common;
using VersionConverter.Common.Entities;

namespace QuariVex.Preparers.Graphics
{
    public class MapPolygonPreparer : IImportPreparer
    {
        private readonly IImportContext _importContext;
        /// <summary>
        /// Supplies InsertedMapDeviceIdList, which has to be filled before this preparer runs,
        /// since an empty list lets no polygon through.
        /// </summary>
        private readonly IMapDeviceContext _mapDeviceContext;

        public MapPolygonPreparer(IImportContext importContext, IMapDeviceContext mapDeviceContext)
        {
            _importContext = importContext;
            _mapDeviceContext = mapDeviceContext;
        }


        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            yield return ("PrepareMapPolygons", PrepareMapPolygonsAsync);
        }


        private async Task PrepareMapPolygonsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Подготовка полигонов планов");

            await Task.Run(() =>
            {
                // The writer wraps the reader, so polygons are streamed one at a time from source
                // to output without collecting them first.
                using (var writer = _importContext.GetEntityWriter(ExportEntityType.MapPolygon))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("mapPolygonList");

                    using (var reader = _importContext.GetEntityReader(ExportEntityType.MapPolygon))
                    {
                        while (reader.Read())
                        {
                            if (reader.Name.Equals("mapPolygon"))
                            {
                                var el = XElement.Load(reader.ReadSubtree());

                                try
                                {
                                    // For example, with inserted ids 5 and 7, a polygon with
                                    // mapDevId 7 is written and one with mapDevId 9 is skipped.
                                    if (!_mapDeviceContext.InsertedMapDeviceIdList.Contains(
                                        XmlHelper.GetInt(el, "mapDevId")))
                                    {
                                        continue;
                                    }

                                    el.WriteTo(writer);
                                }
                                catch (Exception ex)
                                {
                                    // The reader's current line and position go into the
                                    // ImportException so the failing polygon can be found in the
                                    // source.
                                    var lineInfo = (IXmlLineInfo)reader;

                                    throw new ImportException(ex, ExportEntityType.MapPolygon.ToString(), el)
                                    {
                                        LineNumber = lineInfo.LineNumber,
                                        LinePosition = lineInfo.LinePosition
                                    };
                                }
                            }
                        }
                    }

                    // An empty mapPolygonList is still produced when every polygon is filtered
                    // out.
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }, token);
        }
    }
}
