/*
 * Rewrites the exported redefined messages for the import by mapping each message's device and
 * message code to new values through the driver context. Each message element is read from the
 * RedefinedMessages source, its sdn and msgCode attributes are replaced, and it is streamed into a
 * new messageList document for the same entity type. Messages that cannot be mapped are dropped.
 * Errors are wrapped together with the element and its source position.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using QuariVex.Interfaces;
using QuariVex.Interfaces.Contexts;
using VersionConverter.Common;

namespace QuariVex.Preparers.Drivers
{
    public class RedefinedMessagePreparer : IImportPreparer
    {
        private readonly IImportContext _importContext;
        private readonly IDriverContext _driverContext;


        public RedefinedMessagePreparer(IImportContext importContext, IDriverContext driverContext)
        {
            _importContext = importContext;
            _driverContext = driverContext;
        }


        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            yield return ("PrepareRedefinedMessages", PrepareRedefinedMessagesAsync);
        }


        private async Task PrepareRedefinedMessagesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Подготовка переопределённых событий");

            await Task.Run(() =>
            {
                // The writer is opened before the reader and closed after it, so messages are
                // written one by one as they are read, without holding them all in memory.
                using (var writer =_importContext.GetEntityWriter(ExportEntityType.RedefinedMessages))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("messageList");

                    using (var reader = _importContext.GetEntityReader(ExportEntityType.RedefinedMessages))
                    {
                        while (reader.Read())
                        {
                            if (reader.Name.Equals("message"))
                            {
                                var el = XElement.Load(reader.ReadSubtree());

                                try
                                {
                                    var oldSdn = XmlHelper.GetInt(el, "sdn");
                                    var devType = XmlHelper.GetInt(el, "devType");
                                    var msgCode = XmlHelper.GetInt(el, "msgCode");
                                    // GetMessageCode takes oldSdn by ref and may change it, so the
                                    // sdn and driver-type lookups that follow use the value it
                                    // leaves behind; this order cannot be swapped.
                                    var newMsgCode = _driverContext.GetMessageCode(devType, ref oldSdn, msgCode);
                                    var newSdn = _driverContext.GetNewSdnByOldSdn(oldSdn);

                                    // A result of -1 from either lookup marks a message with no
                                    // counterpart, so the message is skipped and not written.
                                    if (newMsgCode == -1 || newSdn == -1)
                                    {
                                        continue;
                                    }

                                    el.SetAttributeValue("sdn", newSdn);
                                    el.SetAttributeValue("msgCode", newMsgCode);

                                    // A driverType attribute is added only when the message has no
                                    // non-blank text, and it is looked up from the sdn as
                                    // GetMessageCode left it.
                                    if (string.IsNullOrWhiteSpace(XmlHelper.GetString(el, "text")))
                                    {
                                        el.SetAttributeValue("driverType", _driverContext.GetDriverTypeByOldSdn(oldSdn));
                                    }

                                    el.WriteTo(writer);
                                }
                                catch (Exception ex)
                                {
                                    // The rethrown ImportException carries the failing element
                                    // along with the reader's current line and position.
                                    var lineInfo = (IXmlLineInfo)reader;

                                    throw new ImportException(ex, ExportEntityType.RedefinedMessages.ToString(), el)
                                    {
                                        LineNumber = lineInfo.LineNumber,
                                        LinePosition = lineInfo.LinePosition
                                    };
                                }
                            }
                        }
                    }

                    // This closes messageList, which is written even when no message passes, so
                    // the result can be an empty list.
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }, token);
        }
    }
}
