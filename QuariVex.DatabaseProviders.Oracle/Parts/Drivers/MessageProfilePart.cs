/*
 * Reads the message-profile section of the import and writes it to the Oracle PRIORS table, then
 * marks a fixed set of profile ids as system rows and sets their message types.
 * GetOperationsHandlers exposes one named handler, which runs the synchronous ADO.NET work inside
 * a thread-pool task. The entity reader is walked node by node: a profilesForUpdate block updates
 * existing rows by id, a profilesForInsert block inserts rows without supplying an id, and every
 * other node is skipped. The three fixed UPDATE statements run only after the reader is exhausted,
 * so they see every row the import wrote.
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
    public class MessageProfilePart : IImportPart
    {
        #region Константы

        /// <summary>
        /// Rows are matched by id only; if no PRIORS row has that id the statement affects zero
        /// rows and raises no error, so an update block never creates rows.
        /// </summary>
        private const string updateMessageProfileSql =
            @"update priors
   set name            = :pName,
       fontcolor       = :pFontColor,
       backcolor       = :pBackColor,
       soundrepeat     = :pSoundRepeat,
       extendedmessage = :pExtendedMessage,
       usevars         = :pUseVars,
       priority        = :pPriority
 where id = :pId";

        /// <summary>
        /// The column list leaves out id, so a new row's key is never taken from the XML. The
        /// placeholders appear in a different order than the parameters are added below, which
        /// works only because BindByName is set.
        /// </summary>
        private const string insertMessageProfileSql =
            @"insert into priors
  (priority,
   name,
   fontcolor,
   backcolor,
   soundrepeat,
   extendedmessage,
   usevars)
values
  (:pPriority,
   :pName,
   :pFontColor,
   :pBackColor,
   :pSoundRepeat,
   :pExtendedMessage,
   :pUseVars)";

        #endregion

        /// <summary>
        /// Supplies the entity reader; it is kept for the life of the part and used again on every
        /// run of the handler.
        /// </summary>
        private readonly IImportContext _importContext;

        public MessageProfilePart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        /// <summary>
        /// Yields a single (name, handler) pair; because this is an iterator, the tuple is built
        /// only when a caller enumerates it.
        /// </summary>
        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)>
            GetOperationsHandlers()
        {
            yield return ("ImportMessageProfiles", ImportMessageProfilesAsync);
        }

        /// <summary>
        /// The token is passed only to Task.Run, so it can stop the work from starting but is not
        /// checked inside the read loop or between statements. Every command casts the DbConnection
        /// to OracleConnection, so any other provider throws InvalidCastException at the first
        /// command.
        /// </summary>
        private async Task ImportMessageProfilesAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Импорт профилей сообщений");
            await Task.Run(() =>
            {
                using (var reader = _importContext.GetEntityReader(ExportEntityType.MessageProfiles))
                {
                    // Only the two block names below are acted on; any node with another name
                    // falls through the switch unhandled.
                    while (reader.Read())
                    {
                        switch (reader.Name)
                        {
                            case "profilesForUpdate":
                            {
                                // The whole block is loaded into memory as one XElement, so its
                                // messageProfile children can be iterated with LINQ to XML.
                                var xmlRoot = XElement.Load(reader.ReadSubtree());
                                // One command and one set of parameter objects serve the whole
                                // block. Each element reassigns every Value before executing, so
                                // nothing carries over from the previous row.
                                using (var updateCommand = new OracleCommand(updateMessageProfileSql,
                                    (OracleConnection)connection) {BindByName = true})
                                {
                                    var pName = updateCommand.Parameters.Add("pName", OracleDbType.Varchar2,
                                        ParameterDirection.Input);
                                    var pFontColor = updateCommand.Parameters.Add("pFontColor", OracleDbType.Int32,
                                        ParameterDirection.Input);
                                    var pBackColor = updateCommand.Parameters.Add("pBackColor", OracleDbType.Int32,
                                        ParameterDirection.Input);
                                    var pSoundRepeat = updateCommand.Parameters.Add("pSoundRepeat", OracleDbType.Int32,
                                        ParameterDirection.Input);
                                    var pExtendedMessage = updateCommand.Parameters.Add("pExtendedMessage",
                                        OracleDbType.Int32, ParameterDirection.Input);
                                    var pUseVars = updateCommand.Parameters.Add("pUseVars", OracleDbType.Int32,
                                        ParameterDirection.Input);
                                    var pPriority = updateCommand.Parameters.Add("pPriority", OracleDbType.Int32,
                                        ParameterDirection.Input);
                                    var pId = updateCommand.Parameters.Add("pId", OracleDbType.Int32,
                                        ParameterDirection.Input);
                                    foreach (var element in xmlRoot.Elements("messageProfile"))
                                    {
                                        try
                                        {
                                            // When TryGetString returns false, SQL NULL is
                                            // written; the (object) cast gives both branches of
                                            // the conditional a common type.
                                            pName.Value = XmlHelper.TryGetString(element, "name", out var name)
                                                ? name
                                                : (object) DBNull.Value;
                                            pFontColor.Value = XmlHelper.GetInt(element, "fontColor");
                                            pBackColor.Value = XmlHelper.GetInt(element, "backColor");
                                            pSoundRepeat.Value = XmlHelper.GetInt(element, "soundRepeat");
                                            // Booleans are stored as integers to match the Int32
                                            // parameter type: true writes 1, false writes 0.
                                            pExtendedMessage.Value =
                                                XmlHelper.GetBool(element, "extendedMessage") ? 1 : 0;
                                            pUseVars.Value = XmlHelper.GetBool(element, "useVars") ? 1 : 0;
                                            pPriority.Value = XmlHelper.GetInt(element, "priority");
                                            // pId binds to the WHERE clause, so it selects the row
                                            // to change; for example, id 7 with priority 12
                                            // rewrites row 7's priority to 12.
                                            pId.Value = XmlHelper.GetInt(element, "id");
                                            updateCommand.ExecuteNonQuery();
                                        }
                                        catch (Exception ex)
                                        {
                                            // Any failure, whether from the XML helpers or from
                                            // Oracle, is wrapped with the entity name, the element
                                            // and the reader's current line and column. Because it
                                            // is rethrown, the first bad element stops the whole
                                            // import.
                                            var lineInfo = (IXmlLineInfo) reader;
                                            throw new ImportException(ex, ExportEntityType.MessageProfiles.ToString(),
                                                element)
                                            {
                                                LineNumber = lineInfo.LineNumber,
                                                LinePosition = lineInfo.LinePosition
                                            };
                                        }
                                    }
                                }

                                break;
                            }

                            case "profilesForInsert":
                            {
                                // Same pattern as the update block but without pId: every
                                // messageProfile child becomes a new PRIORS row.
                                var xmlRoot = XElement.Load(reader.ReadSubtree());
                                using (var insertCommand = new OracleCommand(insertMessageProfileSql,
                                    (OracleConnection)connection) {BindByName = true})
                                {
                                    var pName = insertCommand.Parameters.Add("pName", OracleDbType.Varchar2,
                                        ParameterDirection.Input);
                                    var pFontColor = insertCommand.Parameters.Add("pFontColor", OracleDbType.Int32,
                                        ParameterDirection.Input);
                                    var pBackColor = insertCommand.Parameters.Add("pBackColor", OracleDbType.Int32,
                                        ParameterDirection.Input);
                                    var pSoundRepeat = insertCommand.Parameters.Add("pSoundRepeat", OracleDbType.Int32,
                                        ParameterDirection.Input);
                                    var pExtendedMessage = insertCommand.Parameters.Add("pExtendedMessage",
                                        OracleDbType.Int32, ParameterDirection.Input);
                                    var pUseVars = insertCommand.Parameters.Add("pUseVars", OracleDbType.Int32,
                                        ParameterDirection.Input);
                                    var pPriority = insertCommand.Parameters.Add("pPriority", OracleDbType.Int32,
                                        ParameterDirection.Input);
                                    foreach (var element in xmlRoot.Elements("messageProfile"))
                                    {
                                        try
                                        {
                                            pName.Value = XmlHelper.TryGetString(element, "name", out var name)
                                                ? name
                                                : (object) DBNull.Value;
                                            pFontColor.Value = XmlHelper.GetInt(element, "fontColor");
                                            pBackColor.Value = XmlHelper.GetInt(element, "backColor");
                                            pSoundRepeat.Value = XmlHelper.GetInt(element, "soundRepeat");
                                            pExtendedMessage.Value =
                                                XmlHelper.GetBool(element, "extendedMessage") ? 1 : 0;
                                            pUseVars.Value = XmlHelper.GetBool(element, "useVars") ? 1 : 0;
                                            pPriority.Value = XmlHelper.GetInt(element, "priority");
                                            // Rows are executed one at a time in document order,
                                            // and the affected-row count is not checked.
                                            insertCommand.ExecuteNonQuery();
                                        }
                                        catch (Exception ex)
                                        {
                                            var lineInfo = (IXmlLineInfo) reader;
                                            throw new ImportException(ex, ExportEntityType.MessageProfiles.ToString(),
                                                element)
                                            {
                                                LineNumber = lineInfo.LineNumber,
                                                LinePosition = lineInfo.LinePosition
                                            };
                                        }
                                    }
                                }

                                break;
                            }
                        }
                    }
                }

                // Runs even if the XML held neither block, so the flag is applied to whichever
                // rows with these ids exist; ids in the IN list that have no row are skipped
                // without error.
                using (var setSystemFlagForDefaultMessageProfiles = new OracleCommand(
                    @"UPDATE PRIORS
  SET ISSYSTEM = 1
WHERE ID IN (1, 3, 4, 5, 7, 10, 20, 25, 30, 33, 35, 40, 45, 50)",
                    (OracleConnection) connection))
                {
                    setSystemFlagForDefaultMessageProfiles.ExecuteNonQuery();
                }

                // This id set and the one below are disjoint, so the order of the two MESSAGETYPE
                // updates does not change the result. Every id in both sets is also in the system
                // list above.
                using (var setSNAlarmTypeForDefaultMessageProfiles = new OracleCommand(
                    @"UPDATE PRIORS
  SET MESSAGETYPE = 2
WHERE ID IN (3, 20, 33, 45, 50)",
                    (OracleConnection) connection))
                {
                    setSNAlarmTypeForDefaultMessageProfiles.ExecuteNonQuery();
                }

                // Ids named in neither MESSAGETYPE list keep whatever message type they already
                // had.
                using (var setPowerAlarmTypeForDefaultMessageProfiles = new OracleCommand(
                    @"UPDATE PRIORS
  SET MESSAGETYPE = 3
WHERE ID IN (35, 40)",
                    (OracleConnection) connection))
                {
                    setPowerAlarmTypeForDefaultMessageProfiles.ExecuteNonQuery();
                }
            }, token);
        }
    }
}
