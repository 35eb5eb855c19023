/*
 * Reads exported scenario steps one by one from the import context and writes each to SCCONT
 * through a single reusable parameterized Oracle command. GetOperationsHandlers exposes the import
 * as one named operation, and the caller runs it with a connection, a progress observer and a
 * token. The handler does all XML reading and database work synchronously inside one thread-pool
 * task. The connection must be an OracleConnection, because the handler casts it directly. The
 * first record that fails stops the import with an ImportException that carries the element and
 * the reader's position.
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
    /// Imports scenario steps into SCCONT, translating each exported driver, device type and action
    /// code into the target ACTIONNO.
    /// </summary>
    public class ScriptActionPart : IImportPart
    {
        /// <summary>
        /// The context supplies the scriptAction entity reader that the handler later opens and
        /// disposes.
        /// </summary>
        public ScriptActionPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        private readonly IImportContext _importContext;

        /// <summary>
        /// Yields exactly one pair, so the caller sees a single operation named
        /// "ImportScriptActions".
        /// </summary>
        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("ImportScriptActions", ImportScriptActionsAsync);
        }

        /// <summary>
        /// The token is passed only to Task.Run, and the loop never checks it, so it has effect
        /// only if it is cancelled before the task starts.
        /// </summary>
        private async Task ImportScriptActionsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт действий сценариев");

            // The reader and command are created and disposed inside the task, so both live only
            // for this one pass over the entity stream.
            await Task.Run((() =>
            {
                using (var xmlReader = _importContext.GetEntityReader(ExportEntityType.scriptAction))
                {
                    // INSERT ... SELECT inserts nothing, with no error, when SCACTION has no
                    // matching row, so unknown actions are silently dropped; several matches
                    // insert one row per match.
                    using (var command = new OracleCommand("INSERT INTO SCCONT" +
                                                           "  (SUBDEVICENO, SCNO, ACTIONNO, PARAMVALUE, EXECNO, MSGTEXT)" +
                                                           "  SELECT :pSdn, :pScNo, ACTIONNO, :pParamValue, :pExecNo, :pMsgText" +
                                                           "    FROM SCACTION" +
                                                           "   WHERE DRIVERNO = :pDriverId" +
                                                           "     AND DEVTYPE = :pDevType" +
                                                           "     AND ACTIONCODE = :pActionCode",
                        (OracleConnection) connection)
                    {
                        BindByName = true
                    })
                    {
                        // Each parameter is created once for all records. Because BindByName is
                        // set, they match the SQL placeholders by name, and the order they are
                        // added in does not matter.
                        var pSdn = command.Parameters.Add("pSdn", OracleDbType.Int32, ParameterDirection.Input);
                        var pScNo = command.Parameters.Add("pScNo", OracleDbType.Int32, ParameterDirection.Input);
                        var pParamValue = command.Parameters.Add("pParamValue", OracleDbType.Varchar2, ParameterDirection.Input);
                        var pExecNo = command.Parameters.Add("pExecNo", OracleDbType.Int32, ParameterDirection.Input);
                        var pMsgText = command.Parameters.Add("pMsgText", OracleDbType.Varchar2, ParameterDirection.Input);
                        var pDriverId = command.Parameters.Add("pDriverId", OracleDbType.Int32, ParameterDirection.Input);
                        var pDevType = command.Parameters.Add("pDevType", OracleDbType.Int32, ParameterDirection.Input);
                        var pActionCode = command.Parameters.Add("pActionCode", OracleDbType.Int32, ParameterDirection.Input);

                        // Scenarios must already be imported, since each step refers to its
                        // scenario by scNo.
                        while (xmlReader.Read())
                        {
                            // Only elements named scriptAction are processed, and every other node
                            // is stepped over by Read.
                            if (xmlReader.Name.Equals("scriptAction"))
                            {
                                // ReadSubtree limits loading to the current element, so
                                // XElement.Load moves the outer reader past this one record and no
                                // further.
                                var el = XElement.Load(xmlReader.ReadSubtree());
                                try
                                {
                                    // Parameter objects are reused; every value is overwritten for
                                    // each record, so no value can carry over from the previous
                                    // one.
                                    pSdn.Value = XmlHelper.GetInt(el, "sdn");
                                    pScNo.Value = XmlHelper.GetInt(el, "scNo");
                                    pParamValue.Value = XmlHelper.GetString(el, "paramValue");
                                    pExecNo.Value = XmlHelper.GetInt(el, "execNo");
                                    pMsgText.Value = XmlHelper.GetString(el, "msgText");
                                    pDriverId.Value = XmlHelper.GetInt(el, "driverId");
                                    pDevType.Value = XmlHelper.GetInt(el, "devType");
                                    pActionCode.Value = XmlHelper.GetInt(el, "actionCode");

                                    // The affected-row count is not read, so a step with no
                                    // matching SCACTION row passes without notice.
                                    command.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    // The position comes from the shared reader after the element
                                    // has been loaded, so it can point past the record's start
                                    // tag.
                                    var lineInfo = (IXmlLineInfo)xmlReader;
                                    // The wrapper keeps the failing element and the entity type
                                    // name. This method opens no transaction, so rows inserted
                                    // before the failure are not undone here.
                                    throw new ImportException(ex, ExportEntityType.scriptAction.ToString(), el) { LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition };
                                }
                            }
                        }
                    }
                }
            }), token);
        }
    }
}
