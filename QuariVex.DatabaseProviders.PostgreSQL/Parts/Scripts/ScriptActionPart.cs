/*
 * Imports scenario actions from the export XML into script.actions, one insert per scriptAction
 * element. Each element supplies the target device, the owning script number, the parameter text,
 * the execution order and a driver type, device type and action code triple. The SQL resolves that
 * triple to an action_type_id in driver.action_types. The first element that fails stops the whole
 * import with an ImportException that carries its XML position.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Npgsql;
using NpgsqlTypes;
using VersionConverter.Common;
using EntityType = VersionConverter.Common.ExportEntityType;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Scripts
{
    /// <summary>
    ///  Действия сценариев
    /// </summary>
    public class ScriptActionPart : IImportPart
    {
        /// <summary>
        /// Supplies the XML reader for the exported script actions; set once in the constructor.
        /// </summary>
        private readonly IImportContext _importContext;

        /// <param name="importContext">Контекст импорта</param>
        public ScriptActionPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        /// <inheritdoc />
        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)>
            GetOperationsHandlers()
        {
            // The operation name is the key under which the import runner finds this handler.
            yield return ("ImportScriptActions", ImportScriptActionsAsync);
        }

        /// <summary>
        /// Загрузка действий сценариев
        /// </summary>
        private async Task ImportScriptActionsAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Импорт действий сценариев");

            // The loop uses synchronous reads and ExecuteNonQuery, so it is pushed onto a pool
            // thread.
            await Task.Run(() =>
            {
                // The row is produced by a select, so a triple with no match in
                // driver.action_types inserts nothing and raises no error. A triple matching two
                // action types inserts two rows.
                const string sqlInsertScriptAction = @"insert into script.actions
  (target_device_id, script_device_id, action_type_id, params, execution_order)
  select :pSdn, :pScNo, action_type_id, :pParamValue, :pExecNo
    from driver.action_types
   where driver_type_id = :pDriverId
     and device_type_id = :pDevType
     and code = :pActionCode";

                // One command and one parameter set serve every element; each pass only overwrites
                // the values.
                using (var cmd = new NpgsqlCommand(sqlInsertScriptAction, (NpgsqlConnection) connection))
                {
                    var pSdn = cmd.Parameters.Add("pSdn", NpgsqlDbType.Integer);
                    var pScNo = cmd.Parameters.Add("pScNo", NpgsqlDbType.Integer);
                    var pParamValue = cmd.Parameters.Add("pParamValue", NpgsqlDbType.Varchar);
                    var pExecNo = cmd.Parameters.Add("pExecNo", NpgsqlDbType.Integer);
                    var pDriverId = cmd.Parameters.Add("pDriverId", NpgsqlDbType.Integer);
                    var pDevType = cmd.Parameters.Add("pDevType", NpgsqlDbType.Integer);
                    var pActionCode = cmd.Parameters.Add("pActionCode", NpgsqlDbType.Integer);

                    using (var reader = _importContext.GetEntityReader(EntityType.ScriptAction))
                        while (reader.Read())
                        {
                            // Only scriptAction elements are loaded; the root, whitespace and any
                            // other nodes are skipped.
                            if (!reader.Name.Equals("scriptAction")) continue;
                            // Materialising the element lets fields be read by name and lets the
                            // whole element be attached to the error.
                            var element = XElement.Load(reader.ReadSubtree());
                            try
                            {
                                pSdn.Value = XmlHelper.GetInt(element, "sdn");
                                // scNo fills script_device_id, which matches the device_id that
                                // ScriptPart gives each script.
                                pScNo.Value = XmlHelper.GetInt(element, "scNo");
                                pParamValue.Value = XmlHelper.GetString(element, "paramValue");
                                pExecNo.Value = XmlHelper.GetInt(element, "execNo");
                                pDriverId.Value = XmlHelper.GetInt(element, "driverId");
                                pDevType.Value = XmlHelper.GetInt(element, "devType");
                                pActionCode.Value = XmlHelper.GetInt(element, "actionCode");
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception e)
                            {
                                // Line info is read from the outer reader, which at this point
                                // sits at or just past the failing element.
                                var li = (IXmlLineInfo) reader;
                                // Wraps the failure with the entity type name and the element, and
                                // ends the import at this element.
                                throw new ImportException(e, EntityType.ScriptAction.ToString(), element)
                                {
                                    LineNumber = li.LineNumber,
                                    LinePosition = li.LinePosition
                                };
                            }
                        }
                }
            }, token);
        }
    }
}
