/*
 * Imports redefined driver messages into the Oracle MESSAGES table, processing each message
 * element from the entity reader. Each element takes one of two INSERT ... SELECT paths. With
 * non-blank text, the PRIORITY column gets the PRIORS id whose priority matches the element's
 * priority. With blank text, priority 1 is stored and the text is copied from MSGTYPES for the
 * element's driver, device and message code. The work runs inside Task.Run, and the first failing
 * element stops it with an ImportException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Oracle.ManagedDataAccess.Client;
using VersionConverter.Common;
using OracleConnection = Oracle.ManagedDataAccess.Client.OracleConnection;
#nullable disable

namespace QuariVex.DatabaseProviders.Oracle.Parts.Drivers
{
    public class RedefinedMessagePart : IImportPart
    {
        #region Константы

        /// <summary>
        /// Inserts one row per PRIORS row whose PRIORITY equals pPriority and stores that row's ID.
        /// For example, priority 5 held by PRIORS id 20 stores 20; no match inserts nothing, and
        /// two matches insert two rows. PRIORS must already hold rows for this to find anything.
        /// </summary>
        private const string insertRedMessageSql =
            @"INSERT INTO MESSAGES
  (DRVCODE, PRIORITY, TEXT, SOUND, SUBDEVICENO)
  SELECT :pMsgCode, ID, :pText, :pSound, :pSdn
    FROM PRIORS
   WHERE PRIORITY = :pPriority";

        /// <summary>
        /// pMsgCode appears twice, as the stored code and as a filter, and with BindByName one
        /// parameter fills both. If MSGTYPES has no row for that driver, device and code, zero rows
        /// are inserted and no error is raised.
        /// </summary>
        private const string insertRedMessageSqlDefault =
            @"INSERT INTO MESSAGES
  (DRVCODE, PRIORITY, TEXT, SOUND, SUBDEVICENO)
  SELECT :pMsgCode, 1, MESSAGETEXT, :pSound, :pSdn
    FROM MSGTYPES
   WHERE DRIVERID = :pDriverType
     AND DEVICETYPE = :pDeviceType
     AND MESSAGECODE = :pMsgCode";

        #endregion

        private readonly IImportContext _importContext;

        public RedefinedMessagePart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("ImportMessages", ImportRedefinedMessagesAsync);
        }

        private async Task ImportRedefinedMessagesAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            // The token only reaches Task.Run, so cancellation is not checked while elements are
            // processed.
            progress.NotifyProgress("Импорт переопределённых событий");
            await Task.Run(() =>
            {
                using (var reader = _importContext.GetEntityReader(ExportEntityType.RedefinedMessage))
                {
                    while (reader.Read())
                    {
                        // Every node not named message is skipped. Each message subtree is loaded
                        // whole so its fields can be read by name.
                        if (!reader.Name.Equals("message")) continue;
                        var element = XElement.Load(reader.ReadSubtree());
                        try
                        {
                            var message = XmlHelper.GetString(element, "text");
                            // Null, empty and whitespace-only text all count as blank and take the
                            // default-text path.
                            if (string.IsNullOrWhiteSpace(message))
                            {
                                // A fresh command is built and disposed for each element, so
                                // parameters are given their values at Add time rather than being
                                // reused.
                                using (var command = new OracleCommand(insertRedMessageSqlDefault,
                                    (OracleConnection)connection) {BindByName = true})
                                {
                                    command.Parameters.Add("pDriverType", OracleDbType.Int32,
                                        XmlHelper.GetInt(element, "driverType"), ParameterDirection.Input);
                                    command.Parameters.Add("pDeviceType", OracleDbType.Int32,
                                        XmlHelper.GetInt(element, "devType"), ParameterDirection.Input);
                                    command.Parameters.Add("pMsgCode", OracleDbType.Int32,
                                        XmlHelper.GetInt(element, "msgCode"), ParameterDirection.Input);
                                    command.Parameters.Add("pSound", OracleDbType.Varchar2,
                                        XmlHelper.GetString(element, "sound"), ParameterDirection.Input);
                                    command.Parameters.Add("pSdn", OracleDbType.Int32,
                                        XmlHelper.GetInt(element, "sdn"), ParameterDirection.Input);
                                    command.ExecuteNonQuery();
                                }
                            }
                            else
                            {
                                using (var command = new OracleCommand(insertRedMessageSql,
                                    (OracleConnection)connection) {BindByName = true})
                                {
                                    command.Parameters.Add("pMsgCode", OracleDbType.Int32,
                                        XmlHelper.GetInt(element, "msgCode"), ParameterDirection.Input);
                                    command.Parameters.Add("pPriority", OracleDbType.Int32,
                                        XmlHelper.GetInt(element, "priority"), ParameterDirection.Input);
                                    command.Parameters.Add("pText", OracleDbType.Varchar2, message,
                                        ParameterDirection.Input);
                                    command.Parameters.Add("pSound", OracleDbType.Varchar2,
                                        XmlHelper.GetString(element, "sound"), ParameterDirection.Input);
                                    command.Parameters.Add("pSdn", OracleDbType.Int32,
                                        XmlHelper.GetInt(element, "sdn"), ParameterDirection.Input);
                                    command.ExecuteNonQuery();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Both insert paths share this handler. The original exception is
                            // wrapped with the entity name, the element, and the reader's line and
                            // column at the moment of the catch.
                            var lineInfo = (IXmlLineInfo) reader;
                            throw new ImportException(ex, ExportEntityType.RedefinedMessage.ToString(), element)
                            {
                                LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition
                            };
                        }
                    }
                }
            }, token);
        }
    }
}
