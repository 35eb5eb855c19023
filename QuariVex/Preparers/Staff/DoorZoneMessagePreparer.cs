/*
 * Replaces the message code of every exported door zone message with the code the driver context
 * maps it to. Its single operation streams the exported records and looks each one up by the
 * driver id registered under "Elsys", the record's devType and its old messageCode. It writes each
 * updated record into a new list for the same entity type, and a failure on any record aborts the
 * run as an ImportException.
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
    public class DoorZoneMessagePreparer : IImportPreparer
    {
        private readonly IImportContext _importContext;
        private readonly IDriverContext _driverContext;

        /// <summary>
        /// Конструктор DoorZoneMessagePreparer
        /// </summary>
        public DoorZoneMessagePreparer(IImportContext importContext, IDriverContext driverContext)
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
            yield return ("PrepareDoorZoneMessages", PrepareDoorZoneMessagesAsync);
        }

        #endregion

        #region Private Methods

        private async Task PrepareDoorZoneMessagesAsync(
            DbConnection connection,
            IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Подготовка сообщений областей контроля");

            // Runs on a thread-pool task; the token can stop the task from starting but is not
            // checked inside the loop.
            await Task.Run(() =>
            {
                // читаем данные из экспортированных файлов
                using (var writer = _importContext.GetEntityWriter(ExportEntityType.DoorZoneMessage))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("doorZoneMessageList");

                    using (var reader = _importContext.GetEntityReader(ExportEntityType.DoorZoneMessage))
                    {
                        while (reader.Read())
                        {
                            if (reader.Name.Equals("doorZoneMessage"))
                            {
                                var doorZoneMessage = XElement.Load(reader.ReadSubtree());
                                try
                                {
                                    // Unlike the door zone definition step, no result counts as a
                                    // skip: whatever code is returned is written back, so every
                                    // message reaches the output.
                                    var messageCode = _driverContext.GetMessageCode(
                                        StaticDataMap.GetDriverIdByName("Elsys"),
                                        XmlHelper.GetInt(doorZoneMessage, "devType"),
                                        XmlHelper.GetInt(doorZoneMessage, "messageCode"));

                                    // Overwrites the old code in place, so the output keeps no
                                    // trace of the exported value.
                                    doorZoneMessage.SetAttributeValue("messageCode", messageCode);
                                    doorZoneMessage.WriteTo(writer);
                                }
                                catch (Exception ex)
                                {
                                    // The element has been fully read by now, so the line and
                                    // position reported are those the reader reached at the
                                    // element's end.
                                    var lineInfo = (IXmlLineInfo)reader;
                                    throw new ImportException(ex, ExportEntityType.DoorZoneMessage.ToString(),
                                        doorZoneMessage)
                                    {
                                        LineNumber = lineInfo.LineNumber,
                                        LinePosition = lineInfo.LinePosition
                                    };
                                }
                            }
                        }
                    }

                    // The root is closed after the reader is done, so an input with no messages
                    // still yields an empty, well-formed list.
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Close();
                }
            }, token);
        }

        #endregion
    }
}
