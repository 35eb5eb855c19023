/*
 * Imports script triggers and script role restrictions from two XML streams in a single handler.
 * For each "scriptTrigger" element it inserts a row into script.triggers with type 0, then a
 * device-message trigger under the same trigger id. That trigger's message type is looked up from
 * driver.message_types by driver, message code and the device's type. Both trigger commands are
 * built once with typed parameters and reused for every element, and only the parameter values
 * change. After all triggers are done, "restrictedProfile" elements are inserted into
 * script.restricted_roles, and conflicting rows are skipped.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Scripts
{
    public class ScriptTriggerPart : IImportPart
    {
        #region Constructors

        public ScriptTriggerPart(IImportContext importContext)
        {
            _importContext = importContext;
        }    

        #endregion

        #region Members

        //
        // Public
        //

        public IEnumerable<(string Name, Func<System.Data.Common.DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("ImportScriptTriggers", ImportScriptTriggersAsync);
        }

        //
        // Private
        //

        private async Task ImportScriptTriggersAsync(System.Data.Common.DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт событий-триггеров сценариев");

            await
                Task.Run(() =>
                {
                    // pTriggerType is bound once to 0, so every trigger imported here gets type 0
                    // whatever the element contains.
                    const string SetMainScriptTriggerSql = 
@"insert into script.triggers
  (trigger_id, script_device_id, type)
values
  (:pTriggerId, :pScNo, :pTriggerType)";
                    using (var cmd = new NpgsqlCommand(SetMainScriptTriggerSql, (NpgsqlConnection)connection))
                    {
                        // The parameters are created once with their types and kept as variables,
                        // so each element only assigns their Value before the command is run
                        // again.
                        var scNoParameter = cmd.Parameters.Add("pScNo", NpgsqlTypes.NpgsqlDbType.Integer);
                        var triggerIdParameter = cmd.Parameters.Add("pTriggerId", NpgsqlTypes.NpgsqlDbType.Integer);
                        cmd.Parameters.AddWithValue("pTriggerType", NpgsqlTypes.NpgsqlDbType.Integer, 0);

                        // The select decides how many rows are written. Example: sdn 15 of device
                        // type 3, driverId 2 and msgCode 101 inserts one row for each
                        // message_types row with driver_type_id 2, code 101 and device_type_id 3.
                        // An unknown device or code inserts nothing and raises no error.
                        const string SetDeviceMessageScriptTriggerSql = 
@"insert into script.device_message_triggers
  (trigger_id, device_id, driver_message_type_id, parameters)
  select :pTriggerId, :pSdn, message_type_id, :pParamValue
    from driver.message_types
   where driver_type_id = :pDriverId
     and code = :pMsgCode
     and device_type_id in
         (select d.device_type_id from driver.devices d where d.device_id = :pSdn)";
                        // This command stays open alongside the trigger command for the whole
                        // stream, so the two inserts for one element use the same connection one
                        // after the other.
                        using (var messageTriggerCmd = new NpgsqlCommand(SetDeviceMessageScriptTriggerSql, (NpgsqlConnection)connection))
                        {
                            var messageTriggerIdParameter = messageTriggerCmd.Parameters.Add("pTriggerId", NpgsqlTypes.NpgsqlDbType.Integer);
                            var sdnParameter = messageTriggerCmd.Parameters.Add("pSdn", NpgsqlTypes.NpgsqlDbType.Integer);
                            var paramValueParameter = messageTriggerCmd.Parameters.Add("pParamValue", NpgsqlTypes.NpgsqlDbType.Varchar);
                            var driverIdParameter = messageTriggerCmd.Parameters.Add("pDriverId", NpgsqlTypes.NpgsqlDbType.Integer);
                            var msgCodeParameter = messageTriggerCmd.Parameters.Add("pMsgCode", NpgsqlTypes.NpgsqlDbType.Integer);

                            using (var reader = _importContext.GetEntityReader(ExportEntityType.ScriptTriggers))
                                while (reader.Read())
                                    if (reader.Name.Equals("scriptTrigger"))
                                    {
                                        var triggerElement = XElement.Load(reader.ReadSubtree());
                                        try
                                        {
                                            // reactId is bound to both commands, which links the
                                            // script.triggers row and the device_message_triggers
                                            // row through trigger_id.
                                            triggerIdParameter.Value = XmlHelper.GetInt(triggerElement, "reactId");
                                            scNoParameter.Value = XmlHelper.GetInt(triggerElement, "scNo");
                                            // The trigger row is inserted before the message row
                                            // that shares its id. If the second insert fails, the
                                            // first has already run when the exception is wrapped.
                                            cmd.ExecuteNonQuery();

                                            //
                                            // реакция на сообщение от устройства

                                            messageTriggerIdParameter.Value = XmlHelper.GetInt(triggerElement, "reactId");
                                            sdnParameter.Value = XmlHelper.GetInt(triggerElement, "sdn");
                                            // paramValue is the only value read as a string and is
                                            // bound to the varchar parameter unchanged.
                                            paramValueParameter.Value = XmlHelper.GetString(triggerElement, "paramValue");
                                            driverIdParameter.Value = XmlHelper.GetInt(triggerElement, "driverId");
                                            msgCodeParameter.Value = XmlHelper.GetInt(triggerElement, "msgCode");
                                            messageTriggerCmd.ExecuteNonQuery();
                                        }
                                        catch (Exception ex)
                                        {
                                            // The line and position come from the outer reader at
                                            // the moment of failure, which helps locate the
                                            // failing trigger in the export.
                                            IXmlLineInfo xmlInfo = reader;

                                            throw new ImportException(ex, ExportEntityType.ScriptTriggers.ToString(), triggerElement)
                                            {
                                                LineNumber = xmlInfo.LineNumber,
                                                LinePosition = xmlInfo.LinePosition
                                            };
                                        }
                                    }
                        }
                    }

                    // "on conflict do nothing" has no target, so a row that would break any unique
                    // constraint is skipped rather than failing. This includes the same pair
                    // appearing twice in the stream or a pair that is already in the table.
                    const string SetRestrictedRoleSql = 
@"insert into script.restricted_roles
  (script_device_id, operator_role_id)
values
  (:pScNo, :pProfileId) on conflict do nothing";
                    using (var cmd = new NpgsqlCommand(SetRestrictedRoleSql, (NpgsqlConnection)connection))
                    {
                        var scNoParameter = cmd.Parameters.Add("pScNo", NpgsqlTypes.NpgsqlDbType.Integer);
                        var roleIdParameter = cmd.Parameters.Add("pProfileId", NpgsqlTypes.NpgsqlDbType.Integer);

                        // This stream is opened only after the trigger commands and reader are
                        // disposed, so restrictions are written after every trigger.
                        using (var reader = _importContext.GetEntityReader(ExportEntityType.ScriptRestrictedProfiles))
                            while (reader.Read())
                                if (reader.Name.Equals("restrictedProfile"))
                                {
                                    var restrictedProfileElement = XElement.Load(reader.ReadSubtree());
                                    try
                                    {
                                        // Each element supplies one pair of script device and
                                        // profile, and these become the two columns of the
                                        // restricted_roles row.
                                        scNoParameter.Value = XmlHelper.GetInt(restrictedProfileElement, "scNo");
                                        roleIdParameter.Value = XmlHelper.GetInt(restrictedProfileElement, "profileId");
                                        cmd.ExecuteNonQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        IXmlLineInfo xmlInfo = reader;

                                        // The element and the reader's position are attached, so a
                                        // failing restriction can be traced in the export.
                                        throw new ImportException(ex, ExportEntityType.ScriptRestrictedProfiles.ToString(), restrictedProfileElement)
                                        {
                                            LineNumber = xmlInfo.LineNumber,
                                            LinePosition = xmlInfo.LinePosition
                                        };
                                    }
                                }
                    }
                }, token);
        }

        private readonly IImportContext _importContext;

        #endregion
    }
}
