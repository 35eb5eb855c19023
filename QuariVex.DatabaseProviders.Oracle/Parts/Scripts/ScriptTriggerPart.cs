/*
 * Reads scenario triggers from the export and writes each one as a SCRIPT_TRIGGER row plus a
 * device-message detail row, then reads restricted profiles into SCRESTRICTPROFILES. Both phases
 * run one after the other inside a single Task.Run on the supplied connection, which is cast to
 * OracleConnection. Each command is built once with named parameters, and only the parameter
 * values change from element to element. A failing record is wrapped in ImportException and ends
 * the whole operation, so every record after it is left unimported.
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

namespace QuariVex.DatabaseProviders.Oracle.Parts.Scripts
{
    /// <summary>
    /// Imports scenario triggers, then the camera-restriction profiles of scenarios, one export
    /// file after the other on the same connection.
    /// </summary>
    public class ScriptTriggerPart : IImportPart
    {
        public ScriptTriggerPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        /// <summary>
        /// Source of both export readers; each reader it hands out is disposed by the using block
        /// that opens it.
        /// </summary>
        private readonly IImportContext _importContext;

        /// <summary>
        /// Yields a single operation, which covers restricted profiles as well as triggers, so
        /// there is no separate step for profiles.
        /// </summary>
        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("ImportScriptTriggers", ImportScriptTriggersAsync);
        }

        /// <summary>
        /// Passing a DbConnection that is not an OracleConnection makes the casts inside throw
        /// InvalidCastException.
        /// </summary>
        private async Task ImportScriptTriggersAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт событий-триггеров сценариев");

            // The token is checked only before the task starts; no record loop observes it.
            await Task.Run((() =>
            {
                using (var xmlReader = _importContext.GetEntityReader(ExportEntityType.scriptTrigger))
                {
                    // Each trigger is written in two steps: a generic SCRIPT_TRIGGER row, then its
                    // device-message details keyed by the same TRIGGER_ID.
                    using (var insertTriggerCmd = new OracleCommand("INSERT INTO SCRIPT_TRIGGER" +
                                                               "  (TRIGGER_ID, SCNO, TRIGGER_TYPE)" +
                                                               "VALUES" +
                                                               "  (:pTriggerId, :pScNo, :pTriggerType)",
                        (OracleConnection)connection)
                    { BindByName = true })
                    {
                        // Declared without values; both are set from each element before the
                        // insert runs.
                        var pTriggerId = insertTriggerCmd.Parameters.Add("pTriggerId", OracleDbType.Int32, ParameterDirection.Input);
                        var pScNo = insertTriggerCmd.Parameters.Add("pScNo", OracleDbType.Int32, ParameterDirection.Input);
                        // Trigger type 0 is fixed for every row, as all imported triggers are
                        // device-message triggers.
                        insertTriggerCmd.Parameters.Add("pTriggerType", OracleDbType.Int32, 0, ParameterDirection.Input);

                        // The message type is resolved by driver, message code and the type of the
                        // sub-device itself. If nothing matches, only the SCRIPT_TRIGGER row is
                        // kept and no error is raised.
                        using (var insertMsgTriggerCmd = new OracleCommand("INSERT INTO DEVICE_MESSAGE_TRIGGER" +
                                                                      "  (TRIGGER_ID, SDN, MSGTYPE_ID, PARAMETERS)" +
                                                                      "  SELECT :pTriggerId, :pSdn, ID, :pParamValue" +
                                                                      "    FROM MSGTYPES" +
                                                                      "   WHERE DRIVERID = :pDriverId" +
                                                                      "     AND MESSAGECODE = :pMsgCode" +
                                                                      "     AND DEVICETYPE in" +
                                                                      "         (SELECT s.SUBDEVICETYPE FROM SUBDEVID s WHERE s.SDN = :pSdn)",
                            (OracleConnection)connection)
                        { BindByName = true })
                        {
                            // The detail command has its own pTriggerId parameter object, so the
                            // reaction id has to be assigned to it separately, which is done
                            // further down.
                            var pMessageTriggerId = insertMsgTriggerCmd.Parameters.Add("pTriggerId", OracleDbType.Int32, ParameterDirection.Input);
                            // pSdn appears twice in the SQL, in the select list and in the
                            // subquery; named binding lets this one parameter fill both places.
                            var pSdn = insertMsgTriggerCmd.Parameters.Add("pSdn", OracleDbType.Int32, ParameterDirection.Input);
                            var pParamValue = insertMsgTriggerCmd.Parameters.Add("pParamValue", OracleDbType.Varchar2, ParameterDirection.Input);
                            var pDriverId = insertMsgTriggerCmd.Parameters.Add("pDriverId", OracleDbType.Int32, ParameterDirection.Input);
                            var pMsgCode = insertMsgTriggerCmd.Parameters.Add("pMsgCode", OracleDbType.Int32, ParameterDirection.Input);

                            // Only nodes whose qualified Name is exactly "scriptTrigger" are
                            // picked up; the comparison is ordinal, so a tag with different case
                            // or a prefix is skipped without any error.
                            while (xmlReader.Read())
                            {
                                if (xmlReader.Name.Equals("scriptTrigger"))
                                {
                                    // Loaded before the try block, so malformed XML inside an
                                    // element surfaces as the reader's own exception instead of
                                    // ImportException.
                                    var el = XElement.Load(xmlReader.ReadSubtree());
                                    try
                                    {
                                        // The exported reaction id becomes TRIGGER_ID in both
                                        // tables, which links the two inserted rows.
                                        pTriggerId.Value = XmlHelper.GetInt(el, "reactId");
                                        pScNo.Value = XmlHelper.GetInt(el, "scNo");

                                        // The parent row must go in first so that the detail row
                                        // has a trigger to refer to.
                                        insertTriggerCmd.ExecuteNonQuery();

                                        // Read from the element a second time; it is the same
                                        // reactId that went into the parent row.
                                        pMessageTriggerId.Value = XmlHelper.GetInt(el, "reactId");
                                        pSdn.Value = XmlHelper.GetInt(el, "sdn");
                                        pParamValue.Value = XmlHelper.GetString(el, "paramValue");
                                        pDriverId.Value = XmlHelper.GetInt(el, "driverId");
                                        pMsgCode.Value = XmlHelper.GetInt(el, "msgCode");

                                        // The INSERT ... SELECT writes one row for each matching
                                        // MSGTYPES row, so two message types sharing driver, code
                                        // and device type give two detail rows with the same
                                        // TRIGGER_ID.
                                        insertMsgTriggerCmd.ExecuteNonQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        // The reader returned by GetEntityReader must implement
                                        // IXmlLineInfo, or this cast throws and replaces the
                                        // original exception.
                                        var lineInfo = (IXmlLineInfo)xmlReader;
                                        // The entity name comes from the enum's ToString, so it
                                        // matches the element name "scriptTrigger".
                                        throw new ImportException(ex, ExportEntityType.scriptTrigger.ToString(), el) { LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition };
                                    }
                                }
                            }
                        }
                    }
                }

                // Opened only after every trigger has been read; a failure in the triggers stops
                // this part from running.
                using (var xmlReader = _importContext.GetEntityReader(ExportEntityType.restrictedProfile))
                {
                    // The NOT EXISTS guard makes duplicate (scenario, profile) pairs, in the file
                    // or already in the table, insert nothing instead of failing.
                    using (var restrictedProfileInsertCmd = new OracleCommand("INSERT INTO SCRESTRICTPROFILES" +
                                                                              "  (SCNO, PROFILEID)" +
                                                                              "  SELECT :pScNo, :pProfileId" +
                                                                              "    FROM DUAL" +
                                                                              "   WHERE NOT EXISTS (SELECT 1" +
                                                                              "            FROM SCRESTRICTPROFILES" +
                                                                              "           WHERE SCNO = :pScNo" +
                                                                              "             AND PROFILEID = :pProfileId)",
                         (OracleConnection)connection)
                    { BindByName = true })
                    {
                        // pScNo and pProfileId each appear twice in the statement, in the select
                        // list and in the NOT EXISTS filter; BindByName lets one parameter fill
                        // both places.
                        var pScNo = restrictedProfileInsertCmd.Parameters.Add("pScNo", OracleDbType.Int32, ParameterDirection.Input);
                        var pProfileId = restrictedProfileInsertCmd.Parameters.Add("pProfileId", OracleDbType.Int32, ParameterDirection.Input);

                        while (xmlReader.Read())
                        {
                            // The loop is built the same way as the trigger loop, so the same
                            // exact, ordinal match on the qualified Name applies.
                            if (xmlReader.Name.Equals("restrictedProfile"))
                            {
                                var el = XElement.Load(xmlReader.ReadSubtree());
                                try
                                {
                                    pScNo.Value = XmlHelper.GetInt(el, "scNo");
                                    pProfileId.Value = XmlHelper.GetInt(el, "profileId");

                                    // A pair that is already present inserts zero rows, and the
                                    // return value is ignored. For example, a file that lists
                                    // scenario 7 with profile 3 twice leaves one row and raises no
                                    // error.
                                    restrictedProfileInsertCmd.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    // The reported position is where the reader stands after the
                                    // element has been loaded, not where the element starts.
                                    var lineInfo = (IXmlLineInfo)xmlReader;
                                    throw new ImportException(ex, ExportEntityType.restrictedProfile.ToString(), el) { LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition };
                                }
                            }
                        }
                    }
                }
            }), token);
        }
    }
}
