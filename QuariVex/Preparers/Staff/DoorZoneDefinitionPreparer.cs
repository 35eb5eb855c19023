/*
 * Rewrites exported door zone definition records so that each one refers to its door by the
 * identifier assigned in the current import. Its single operation streams the exported records and
 * maps each old door identifier through the driver context. It writes the kept records into a new
 * list for the same entity type, drops those whose door was not imported, and wraps any per-record
 * failure in an ImportException.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using VersionConverter.Common;
using System.Xml;
using System.Xml.Linq;
using QuariVex.Interfaces;
using QuariVex.Interfaces.Contexts;

namespace QuariVex.Preparers.Staff
{
    public class DoorZoneDefinitionPreparer : IImportPreparer
    {
        private readonly IImportContext _importContext;
        private readonly IDriverContext _driverContext;

        /// <summary>
        /// Конструктор DoorZoneDefinitionPreparer
        /// </summary>
        public DoorZoneDefinitionPreparer(IImportContext importContext, IDriverContext driverContext)
        {
            _importContext = importContext;
            _driverContext = driverContext;
        }

        #region IImportPreparer Members

        /// <summary>
        /// Подготовка данных для экспорта
        /// </summary>
        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)>
            GetOperationsHandlers()
        {
            // This preparer contributes exactly one operation, identified by this name.
            yield return ("PrepareDoorZoneDefinition", PrepareDoorZoneDefinitionAsync);
        }

        #endregion

        #region Private Methods

        private async Task PrepareDoorZoneDefinitionAsync(
            DbConnection connection,
            IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Подготовка точек прохода областей контроля");

            // The XML work runs on a thread-pool task; the token only keeps that task from
            // starting, because the loop itself never checks it.
            await Task.Run(() =>
            {
                // читаем данные из экспортированных файлов
                using (var writer = _importContext.GetEntityWriter(ExportEntityType.DoorZoneDefinition))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("doorZoneDefinitionList");

                    using (var reader = _importContext.GetEntityReader(ExportEntityType.DoorZoneDefinition))
                    {
                        while (reader.Read())
                        {
                            if (reader.Name.Equals("doorZoneDefinition"))
                            {
                                var doorZoneDefinition = XElement.Load(reader.ReadSubtree());
                                try
                                {
                                    var doorSdn = _driverContext.GetNewSdnByOldSdn(
                                        XmlHelper.GetInt(doorZoneDefinition, "doorSdn"));
                                    // The driver context answers -1 for a door with no new
                                    // identifier; continue then skips the WriteTo call, so the
                                    // record is left out of the output.
                                    if (doorSdn == -1) continue; // точка прохода не импортировалась

                                    // The new identifier goes into a separate sdn attribute, and
                                    // the original doorSdn attribute stays on the element
                                    // unchanged.
                                    doorZoneDefinition.SetAttributeValue("sdn", doorSdn);
                                    doorZoneDefinition.WriteTo(writer);
                                }
                                catch (Exception ex)
                                {
                                    // The reader has already consumed the whole element, so the
                                    // reported line and position point near its end rather than
                                    // its start tag.
                                    var lineInfo = (IXmlLineInfo)reader;
                                    throw new ImportException(ex, ExportEntityType.DoorZoneDefinition.ToString(),
                                        doorZoneDefinition)
                                    {
                                        LineNumber = lineInfo.LineNumber,
                                        LinePosition = lineInfo.LinePosition
                                    };
                                }
                            }
                        }
                    }

                    // Closing the root after the reader is disposed gives a well-formed document
                    // even when no records were kept.
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Close();
                }
            }, token);
        }

        #endregion
    }
}
