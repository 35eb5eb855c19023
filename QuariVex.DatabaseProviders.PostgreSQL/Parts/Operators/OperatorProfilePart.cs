/*
 * Replaces operator profiles (operator.roles) with those from the export, then makes sure two
 * built-in roles and a map set are present. The clear handler is yielded first and deletes every
 * role with a positive id. The import handler loads operProfile elements from the main export and,
 * if present, from the prepare-transaction export, and inserts each through the shared
 * PostgresDbEntity mapping. After that it adds the administrators role with id 7 and an ATDPRO
 * role only when they are absent. Finally it gives every role still lacking a map set the smallest
 * existing mapset_id.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using NpgsqlTypes;
using VersionConverter.Common;
using Npgsql;
using System.Xml.Linq;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Operators
{
    public class OperatorProfilePart : IImportPart
    {
        private readonly IImportContext _importContext;
        /// <summary>
        /// "on conflict (operator_role_id) do nothing" keeps a role with id 7 that came from the
        /// export, whatever its name. The fixed values are used only when id 7 is free.
        /// </summary>
        private const string InsertAdminProfileIfNotExistsSql =
            @"insert into operator.roles
  (operator_role_id,
   name,
   map_auto_switch,
   map_switch_prior,
   min_trouble_prior,
   msg_view_flags,
   ext_msg_view_flags,
   ext_msg_close_time,
   tool_panels,
   lbox_mode,
   bp_can_block,
   dv_perscat,
   dv_doctype,
   dv_sitizenship,
   dv_passkind,
   dv_org,
   dv_post,
   dv_returnreason,
   dv_docissueorgan,
   dv_visitgoal,
   dv_blockedreason,
   bp_const,
   bp_temp,
   bp_once,
   bp_const_addfields,
   bp_temp_addfields,
   bp_once_addfields,
   global_search,
   bp_filter_orgdep,
   bp_snapshot_type,
   dv_values,
   dv_passform,
   bp_usesimple,
   bp_usecomplex,
   bp_readeraction,
   bp_scoc_search,
   bp_accl_templ_cc,
   is_default,
   use_confirmed_comments,
   bp_can_change_rpl_route_gal,
   bp_can_show_personal_data_in_search)
values
  (7,
   'Администраторы',
   false,
   0,
   0,
   543,
   534,
   10,
   31,
   0,
   true,
   true,
   true,
   true,
   true,
   true,
   true,
   true,
   true,
   true,
   true,
   4,
   0,
   0,
   0,
   0,
   0,
   2,
   0,
   1,
   true,
   true,
   true,
   true,
   0,
   false,
   true,
   0,
   false,
   true,
   true) on conflict
  (operator_role_id) do nothing";

        /// <summary>
        /// The new id is one above the current maximum, for example 13 when the highest id is 12.
        /// The insert is skipped if any role is already named ATDPRO, compared in upper case. The
        /// derived table yields a single row, so at most one role is added.
        /// </summary>
        private const string InsertAtdProProfileIfNotExistsSql =
            @"insert into operator.roles
  (operator_role_id,
   name,
   map_auto_switch,
   map_switch_prior,
   min_trouble_prior,
   msg_view_flags,
   ext_msg_view_flags,
   ext_msg_close_time,
   tool_panels,
   lbox_mode,
   bp_can_block,
   dv_perscat,
   dv_doctype,
   dv_sitizenship,
   dv_passkind,
   dv_org,
   dv_post,
   dv_returnreason,
   dv_docissueorgan,
   dv_visitgoal,
   dv_blockedreason,
   bp_const,
   bp_temp,
   bp_once,
   bp_const_addfields,
   bp_temp_addfields,
   bp_once_addfields,
   global_search,
   bp_filter_orgdep,
   bp_snapshot_type,
   dv_values,
   dv_passform,
   bp_usesimple,
   bp_usecomplex,
   bp_readeraction,
   bp_scoc_search,
   bp_accl_templ_cc,
   is_default,
   use_confirmed_comments,
   bp_can_change_rpl_route_gal,
   bp_can_show_personal_data_in_search)
  select distinct t.maxid,
                  'ATDPRO',
                  false,
                  0,
                  0,
                  0,
                  0,
                  0,
                  0,
                  0,
                  false,
                  false,
                  false,
                  false,
                  false,
                  false,
                  false,
                  false,
                  false,
                  false,
                  false,
                  0,
                  0,
                  0,
                  0,
                  0,
                  0,
                  0,
                  0,
                  1,
                  true,
                  false,
                  false,
                  false,
                  0,
                  false,
                  false,
                  0,
                  false,
                  true,
                  false
    from (select max(o.operator_role_id) + 1 maxid from operator.roles o) t
   where not exists
   (select 1 from operator.roles where upper(name) = 'ATDPRO')";

        public OperatorProfilePart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            // Clearing is yielded before importing, so a caller running handlers in the given
            // order empties the table first.
            yield return ("ClearOperatorsProfiles", ClearOperatorsProfilesAsync);
            yield return ("ImportOperatorsProfiles", ImportOperatorsProfilesAsync);
        }

        private static async Task ClearOperatorsProfilesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Удаление ранее добавленных профилей операторов");

            // Roles with id 0 or below survive the clear.
            using (var cmd = new NpgsqlCommand(@"delete from operator.roles where operator_role_id > 0", (NpgsqlConnection)connection))
            {
                await cmd.ExecuteNonQueryAsync(token);
            }
        }

        private async Task ImportOperatorsProfilesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт профилей операторов");

            await Task.Run(() =>
            {
                using (var reader = _importContext.GetEntityReader(ExportEntityType.OperatorProfiles))
                {
                    while (reader.Read())
                    {
                        // Only operProfile elements produce inserts; loading one consumes its
                        // children, so nested elements are not revisited.
                        if (!reader.Name.Equals("operProfile"))
                            continue;

                        var profileElement = XElement.Load(reader.ReadSubtree());
                        try
                        {
                            // The column list and conversions come from OperatorProfileEntity, so
                            // a new exported column must be added there to be imported.
                            OperatorProfileEntity.Insert((NpgsqlConnection)connection, profileElement);
                        }
                        catch (Exception ex)
                        {
                            var xmlInfo = (IXmlLineInfo)reader;
                            throw new ImportException(ex, ExportEntityType.OperatorProfiles.ToString(), profileElement)
                            {
                                LineNumber = xmlInfo.LineNumber,
                                LinePosition = xmlInfo.LinePosition
                            };
                        }
                    }
                }

                // This export may not exist. A null reader ends the Task.Run body at this point,
                // but the built-in role inserts and the map set update after it still run.
                using (var reader = _importContext.GetEntityReader(ExportEntityType.OperatorProfilesCreatedByPrepareTransaction))
                {
                    if (reader == null)
                        return;

                    // This progress message appears only when the second export is present.
                    progress.NotifyProgress("Добавление профилей операторов, созданных во время подготовки полномочий для профилей операторов");
                    while (reader.Read())
                    {
                        if (!reader.Name.Equals("operProfile"))
                            continue;

                        var profileElement = XElement.Load(reader.ReadSubtree());
                        try
                        {
                            OperatorProfileEntity.Insert((NpgsqlConnection)connection, profileElement);
                        }
                        catch (Exception ex)
                        {
                            var xmlInfo = (IXmlLineInfo)reader;
                            // The entity type name in the error tells which of the two exports the
                            // bad element came from.
                            throw new ImportException(ex, ExportEntityType.OperatorProfilesCreatedByPrepareTransaction.ToString(), profileElement)
                            {
                                LineNumber = xmlInfo.LineNumber,
                                LinePosition = xmlInfo.LinePosition
                            };
                        }
                    }
                }
            }, token);

            // Runs after both XML passes, so an imported id 7 takes precedence over the built-in
            // administrators row.
            using (var cmd = new NpgsqlCommand(InsertAdminProfileIfNotExistsSql, (NpgsqlConnection)connection))
            {
                await cmd.ExecuteNonQueryAsync(token);
            }
            using (var cmd = new NpgsqlCommand(InsertAtdProProfileIfNotExistsSql, (NpgsqlConnection)connection))
            {
                await cmd.ExecuteNonQueryAsync(token);
            }

            // Only roles whose mapset_id is still null are touched. If graphics.mapsets is empty,
            // min returns null and those roles stay without a map set.
            using (var cmd = new NpgsqlCommand(
                @"update operator.roles
   set mapset_id =
       (select min(mapset_id) from graphics.mapsets)
 where mapset_id is null",
                (NpgsqlConnection)connection))
            {
                await cmd.ExecuteNonQueryAsync(token);
            }
        }

        /// <summary>
        /// Maps the upper-case XML names of an operProfile element to operator.roles columns and
        /// their Npgsql types. AUTOSWITCH is parsed as an integer and becomes true only for 1: "0"
        /// or "2" gives false, and a non-numeric value throws, which surfaces as an
        /// ImportException.
        /// </summary>
        private static readonly PostgresDbEntity OperatorProfileEntity = new PostgresDbEntity(
            "operProfile",
            "operator.roles",
            new[]
            {
                new PostgresDbEntity.Field("PROFILEID", "operator_role_id", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("PROFILENAME", "name", NpgsqlDbType.Varchar),
                new PostgresDbEntity.Field("AUTOSWITCH", "map_auto_switch", NpgsqlDbType.Boolean, s => int.Parse(s) == 1),
                new PostgresDbEntity.Field("MAPSWITCHPRIOR", "map_switch_prior", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("MINTROUBLEPRIOR", "min_trouble_prior", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("MSGVIEWFLAGS", "msg_view_flags", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("EXTMSGVIEWFLAGS", "ext_msg_view_flags", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("EXTMSGCLOSETIME", "ext_msg_close_time", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("TOOLPANELS", "tool_panels", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("LBOXMODE", "lbox_mode", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("MAPSETID", "mapset_id", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("bp_can_show_personal_data_in_search", NpgsqlDbType.Boolean)
            });
    }
}
