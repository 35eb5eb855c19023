/*
 * Links door zone definitions to message types. For each doorZoneMessage element it inserts a
 * DZMSG row holding the element's ids and the MSGTYPES id matched by device type and message code.
 * The lookup happens inside the INSERT ... SELECT, so the matching MSGTYPES rows must already
 * exist when this runs. No rows are deleted first, and the work runs in one Task.Run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Oracle.ManagedDataAccess.Client;

using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Staff
{
    /// <summary>
    /// Хранит методы импорта сообщений областей контроля
    /// </summary>
    public class DoorZoneMessagePart : IImportPart
    {
        private readonly IImportContext _importContext;

        public DoorZoneMessagePart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            yield return ("ImportDoorZoneMessages", ImportDoorZoneMessagesAsync);
        }

        private async Task ImportDoorZoneMessagesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт сообщений областей контроля");

            await Task.Run(() =>
            {
                using (var reader = _importContext.GetEntityReader(ExportEntityType.DoorZoneMessage))
                {
                    while (reader.Read())
                    {
                        if (reader.Name.Equals("doorZoneMessage"))
                        {
                            var doorZoneMessage = System.Xml.Linq.XElement.Load(reader.ReadSubtree());

                            try
                            {
                                // The SELECT decides how many rows are written. If no MSGTYPES row
                                // has DRIVERID 256 with the given DEVICETYPE and MESSAGECODE,
                                // nothing is inserted and no error is raised. If several rows
                                // match, several rows with the same DZMSGID are inserted. For
                                // devType 3 and messageCode 10, MSGID comes from the row with
                                // DRIVERID 256, DEVICETYPE 3 and MESSAGECODE 10.
                                var command = new OracleCommand(@"INSERT INTO DZMSG
  (DZMSGID, DZDEFID, INPUT, MSGID)
  SELECT :pId, :pDoorZoneDefId, :pIsInput, ID
    FROM MSGTYPES m
   WHERE m.DRIVERID = 256
     AND m.DEVICETYPE = :pDevType
     AND m.MESSAGECODE = :pMessageCode", (OracleConnection) connection)
                                {
                                    BindByName = true
                                };

                                // Each element gets its own command, which is disposed after one
                                // execution. BindByName binds the parameters by their :p names.
                                using (command)
                                {
                                    command.Parameters.Add("pId", OracleDbType.Int32, XmlHelper.GetInt(doorZoneMessage, "id"), ParameterDirection.Input);
                                    // Only MSGID is looked up. The definition id and the input
                                    // flag are copied straight from the element.
                                    command.Parameters.Add("pDoorZoneDefId", OracleDbType.Int32, XmlHelper.GetInt(doorZoneMessage, "doorZoneDefId"), ParameterDirection.Input);
                                    command.Parameters.Add("pIsInput", OracleDbType.Int32, XmlHelper.GetInt(doorZoneMessage, "isInput"), ParameterDirection.Input);
                                    command.Parameters.Add("pDevType", OracleDbType.Int32, XmlHelper.GetInt(doorZoneMessage, "devType"), ParameterDirection.Input);
                                    command.Parameters.Add("pMessageCode", OracleDbType.Int32, XmlHelper.GetInt(doorZoneMessage, "messageCode"), ParameterDirection.Input);

                                    command.ExecuteNonQuery();
                                }
                            }
                            catch (Exception e)
                            {
                                // The reported position is where the outer reader stands after
                                // loading the element, not the element's start.
                                var info = (IXmlLineInfo) reader;
                                throw new ImportException(e, ExportEntityType.DoorZoneMessage.ToString(), doorZoneMessage)
                                {
                                    LineNumber = info.LineNumber,
                                    LinePosition = info.LinePosition
                                };
                            }
                        }
                    }
                }
            }, token);
        }
    }
}
