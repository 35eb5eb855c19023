/*
 * Provides PostgreSQL maintenance steps for an import as named async handlers. The steps switch a
 * fixed list of table triggers off or on, move sequences past their columns' current maximums,
 * reindex the current database and gather planner statistics. GetOperationsHandlers hands out the
 * pairs. Each handler takes the open connection, a progress observer and a cancellation token, and
 * the connection must be an NpgsqlConnection for the casts to succeed. The trigger and sequence
 * steps walk the static tables below and run one statement per entry synchronously inside
 * Task.Run. Reindex and analyze each run one statement with no timeout. UpdateSequenceByNextValue
 * stands apart and sets one sequence to a value the caller chooses.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts
{
    /// <summary>
    /// Holds no instance state, so a single shared instance can serve every call; all handlers are
    /// static and work only through the connection passed in.
    /// </summary>
    public class ServicePart : IImportPart
    {
        /// <summary>
        /// Pairs of schema-qualified table name and trigger name, each turned into one ALTER TABLE
        /// statement in list order. A table may appear many times, for example staff.pass with
        /// seven triggers. The same trigger name may sit on different tables, such as tr_history_bi
        /// on both history tables, because PostgreSQL scopes trigger names per table. Names are
        /// pasted into SQL unquoted, so they must be valid identifiers exactly as written.
        /// </summary>
        private static readonly List<(string, string)> TriggersInfo = new List<(string, string)>
        {
            ("assured_delivery.access_level_contents_changes", "tr_access_level_contents_changes_bi"),
            ("assured_delivery.access_levels_changes", "tr_access_levels_changes_bi"),
            ("assured_delivery.biometrics_changes", "tr_biometrics_changes_bi"),
            ("assured_delivery.control_areas_changes", "tr_control_areas_changes_bi"),
            ("assured_delivery.holidays_changes", "tr_holidays_changes_bi"),
            ("assured_delivery.ops_groups_changes", "tr_ops_groups_changes_bi"),
            ("assured_delivery.passes_changes", "tr_passes_changes_bi"),
            ("assured_delivery.pass_ops_group_link_changes", "tr_pass_ops_group_link_changes_bi"),
            ("assured_delivery.staff_profiles_changes", "tr_staff_profiles_changes_bi"),
            ("assured_delivery.person_photo_changes", "tr_person_photo_changes_bi"),
            ("assured_delivery.time_zones_changes", "tr_time_zones_changes_bi"),
            ("atd.attendance", "tr_attendance_ai"),
            ("atd.person_list", "tr_person_list_bi"),
            ("atd.attendance", "tr_attendance_bi"),
            ("atd.rp_report_periods", "tr_rp_report_periods_biu_audit"),
            ("atd.rp_reports", "tr_rp_reports_biu_audit"),
            ("atd.user_actions", "tr_user_actions_biu"),
            ("atd.user_prot", "tr_user_prot_bi"),
            ("atd.ut_doctype", "tr_ut_doctype_bi"),
            ("atd.ut_attendance", "tr_ut_attendance_bi"),
            ("atd.ut_documents", "tr_ut_documents_aiu_chk_unique"),
            ("atd.ut_line_items", "tr_ut_line_items_biu_audit"),
            ("atd.ut_documents", "tr_ut_documents_bi"),
            ("atd.ut_documents", "tr_ut_documents_bu_chk_in_use"),
            ("atd.ut_interval_types", "tr_ut_interval_types_bd"),
            ("atd.ut_interval_types", "tr_ut_interval_types_biu_audit"),
            ("atd.ut_interval_types", "tr_ut_interval_types_bu"),
            ("atd.ut_lines_dep", "tr_ut_lines_dep_bi"),
            ("atd.ut_lines", "tr_ut_lines_bd"),
            ("atd.ut_lines", "tr_ut_lines_bi"),
            ("atd.ut_lines", "tr_ut_lines_biu_audit"),
            ("atd.ut_lines", "tr_ut_lines_bu"),
            ("atd.ut_regimes", "tr_ut_regimes_bi"),
            ("atd.ut_regime_ints", "tr_ut_regime_ints_biu_audit"),
            ("atd.ut_regimes", "tr_ut_regimes_biu_audit"),
            ("atd.ut_regimes", "tr_ut_regimes_bu"),
            ("atd.ut_shtat", "tr_ut_shtat_bi_personid"),
            ("atd.ut_shtat", "tr_ut_shtat_biu_audit"),
            ("atd.ut_shtat_transfer_manual", "tr_ut_shtat_transfer_manual_bi"),
            ("atd.ut_sync_errors", "tr_ut_sync_errors_bi"),
            ("atd.ut_workdays", "tr_ut_workdays_biu_audit"),
            ("atd.ut_workdays_add", "tr_ut_workdays_add_aiud_log"),
            ("atd.ut_workdays_add", "tr_ut_workdays_add_biu_audit"),
            ("replication_branch.branches", "tr_branches_aiu"),
            ("replication_branch.branches", "tr_branches_bd"),
            ("replication_branch.global_access_levels", "tr_global_access_levels_aiu"),
            ("replication_branch.global_access_levels", "tr_global_access_levels_bd"),
            ("replication_branch.history", "tr_history_bi"),
            ("replication_branch.info_organization_nodes", "tr_info_organization_nodes_au"),
            ("replication_branch.info_persons", "tr_info_persons_au"),
            ("replication_branch.pass_targets", "tr_pass_targets_aiud"),
            ("replication_center.change_targets", "tr_change_targets_biu"),
            ("reports.mail_accepts", "tr_mail_accepts_bi"),
            ("reports.rptcommon", "tr_rptcommon_bi"),
            ("reports.rptperiods", "tr_rptperiods_bi"),
            ("staff.acclname", "tr_acclname_bd"),
            ("staff.acclname", "tr_acclname_bi"),
            ("staff.acclname", "tr_acclname_bu"),
            ("staff.bio_person", "tr_bio_person_bi"),
            ("staff.bio_person", "tr_staff_bio_person_aiud_repl"),
            ("staff.car_pass_item", "tr_car_pass_item_bi"),
            ("staff.card", "tr_staff_card_au_repl"),
            ("staff.card", "tr_staff_card_bd_repl"),
            ("staff.desktop_readers", "tr_desktop_readers_bi"),
            ("staff.holidays", "tr_holidays_bi"),
            ("staff.holidays", "tr_holidays_bu"),
            ("staff.mat_value", "tr_mat_value_bi"),
            ("staff.dictvals", "tr_dictvals_biu"),
            ("staff.dictvals", "tr_dictvals_bu_repl"),
            ("staff.dictvals", "tr_staff_dictvals_aiu_repl"),
            ("staff.dictvals", "tr_staff_dictvals_bd_repl"),
            ("staff.pass_set", "tr_pass_set_bi"),
            ("staff.personfname", "tr_personfname_bi"),
            ("staff.ut_app_forms", "tr_ut_app_forms_bi"),
            ("staff.ut_roles", "tr_ut_roles_bd"),
            ("staff.ut_roles", "tr_ut_roles_bi"),
            ("staff.ut_roles", "tr_ut_roles_bu"),
            ("protocol.messages", "tr_messages_bd"),
            ("replication_branch.info_branches", "tr_info_branches_ad"),
            ("replication_branch.info_branches", "tr_info_branches_au"),
            ("replication_branch.info_cards", "tr_info_cards_au"),
            ("replication_branch.info_passes", "tr_info_passes_au"),
            ("replication_branch.pass_global_access_levels", "tr_pass_global_access_levels_aiud"),
            ("replication_center.branches", "tr_branches_au"),
            ("replication_center.history", "tr_history_bi"),
            ("reports.mail_mlists", "tr_mail_mlists_bi"),
            ("reports.rptcaptions", "tr_rptcaptions_bi"),
            ("reports.rptdateunits", "tr_rptdateunits_bi"),
            ("reports.rptgroups", "tr_rptgroups_bi"),
            ("staff.bio_readers", "tr_bio_readers_bi"),
            ("staff.car_pass", "tr_car_pass_bi"),
            ("staff.cars", "tr_cars_bi"),
            ("staff.mat_values_pass", "tr_mat_values_pass_bi"),
            ("staff.pass", "tr_pass_ai_last_place"),
            ("staff.pass", "tr_pass_bd"),
            ("staff.pass", "tr_pass_bi"),
            ("staff.pass", "tr_pass_bu_repl"),
            ("staff.pass", "tr_staff_pass_ai_repl"),
            ("staff.pass", "tr_staff_pass_au_repl"),
            ("staff.pass", "tr_staff_pass_bd_repl"),
            ("staff.person", "tr_person_aiu_upper"),
            ("staff.person", "tr_person_aiu"),
            ("staff.person", "tr_person_bu_repl"),
            ("staff.person", "tr_staff_person_aiu_repl"),
            ("staff.person", "tr_staff_person_bd_repl"),
            ("staff.ut_applications", "tr_ut_applications_bi"),
            ("staff.ut_form_items", "tr_ut_form_items_bi"), 
        };

        /// <summary>
        /// Triples of sequence, table and column, substituted into UpdateSequenceProcedureText as
        /// {0}, {1} and {2}. Each triple is handled independently in list order.
        /// </summary>
        private static readonly List<(string, string, string)> SequencesInfo = new List<(string, string, string)>
        {
           ("staff.gacclname", "staff.acclname", "accesslevel"),
            ("common.bconsts_id_seq", "common.bconsts", "id"),
            ("staff.gcard", "staff.card", "cardid"),
            ("staff.gdictvals", "staff.dictvals", "dictvalid"),
            ("staff.gperson", "staff.person", "personid"),
            ("staff.gtmzones", "staff.time_zones", "zoneno"),
            ("staff.sq_cars", "staff.cars", "cars_id"),
            ("driver.instances_driver_instance_id_seq", "driver.instances", "driver_instance_id"),
            ("driver.device_menu_device_menu_id_seq", "driver.device_menu", "device_menu_id"),
            ("staff.control_areas_control_area_id_seq", "staff.control_areas", "control_area_id"),
            ("graphics.map_content_map_content_id_seq", "graphics.map_content", "map_content_id"),
            ("graphics.map_devices_map_device_id_seq", "graphics.map_devices", "map_device_id"),
            ("graphics.map_poly_map_poly_id_seq", "graphics.map_poly", "map_poly_id"),
            ("graphics.maps_map_id_seq", "graphics.maps", "map_id"),
            ("graphics.mapsets_mapset_id_seq", "graphics.mapsets", "mapset_id"),
            ("driver.redefined_message_types_redefined_message_type_id_seq", "driver.redefined_message_types",
                "redefined_message_type_id"),
            ("driver.message_types_message_type_id_seq", "driver.message_types", "message_type_id"),
            ("driver.hosts_driver_host_id_seq", "driver.hosts", "driver_host_id"),
            ("operator.roles_operator_role_id_seq", "operator.roles", "operator_role_id"),
            ("operator.operators_operator_id_seq", "operator.operators", "operator_id"),
            ("driver.ops_groups_ops_group_id_seq", "driver.ops_groups", "ops_group_id"),
            ("staff.sq_pass", "staff.pass", "passid"),
            ("staff.sq_pass_set", "staff.pass_set", "setid"),
            ("staff.sq_pass_set_def", "staff.pass_set_def", "defid"),
            ("staff.sq_personfname", "staff.personfname", "id"),
            ("driver.message_profiles_message_profile_id_seq", "driver.message_profiles", "message_profile_id"),
            ("staff.profiles_staff_profile_id_seq", "staff.profiles", "staff_profile_id"),
            ("staff.profile_types_staff_profile_type_id_seq", "staff.profile_types", "staff_profile_type_id"),
            ("script.triggers_trigger_id_seq", "script.triggers", "trigger_id"),
            ("driver.device_group_types_device_group_type_id_seq", "driver.device_group_types",
                "device_group_type_id"),
            ("driver.devices_device_id_seq", "driver.devices", "device_id") 
        };

        /// <summary>
        /// Yields the pairs lazily in a fixed order, and each method group converts to the Func
        /// delegate shape. The names are what callers use to tell the steps apart. Which steps run,
        /// and in what order, is left to the caller.
        /// </summary>
        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)>
            GetOperationsHandlers()
        {
            yield return ("DisableTriggers", DisableTriggersAsync);
            yield return ("EnableTriggers", EnableTriggersAsync);
            yield return ("UpdateSequences", UpdateSequencesAsync);
            yield return ("RebuildIndexes", RebuildIndexesAsync);
            yield return ("ComputeStatistics", ComputeStatisticsAsync);
        }

        /// <summary>
        /// Anonymous DO block that reads MAX(column) + 1 and passes it to setval with is_called
        /// false, so the next nextval returns exactly that number. Example: if the highest id is
        /// 41, setval gets 42 and the next nextval gives 42. On an empty table MAX is NULL, NULL +
        /// 1 stays NULL, and the block returns with the sequence untouched. The doubled quotes
        /// become single quotes around the sequence name inside the dynamic SQL.
        /// </summary>
        private const string UpdateSequenceProcedureText = @"DO $$DECLARE
        VSEQUENCE_NAME          VARCHAR(64);
        VTABLE_NAME             VARCHAR(64);
        VCOLUMN_NAME            VARCHAR(64);
        VLAST_NUMBER            bigint;
      BEGIN
        BEGIN
          EXECUTE 'SELECT MAX({2}) + 1 FROM {1}' INTO VLAST_NUMBER;

          IF VLAST_NUMBER IS NULL then
            return;
          END IF; 
      
          EXECUTE 'SELECT  setval(''{0}'', '||VLAST_NUMBER||', false)';
        END;
      END;$$";
       
        private const string UpdateSequenceByValueText = "select setval(@sequenceName::regclass, @nextValue, false)";

        /// <summary>
        /// One command object is reused and only its CommandText is replaced for each triple. The
        /// token reaches only Task.Run, so it can stop the work before it starts but not the loop
        /// once it is running. An exception from any triple ends the loop and leaves the sequences
        /// already updated as they are.
        /// </summary>
        private static async Task UpdateSequencesAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Обновление значений последовательностей базы данных");
            await Task.Run(() =>
            { 
                using (var command = connection.CreateCommand())
                { 
                    foreach (var (sequenceName, tableName, columnName) in SequencesInfo)
                    { 
                        command.CommandText = string.Format(UpdateSequenceProcedureText, sequenceName, tableName,
                            columnName);

                        command.ExecuteNonQuery(); 
                    }  
                } 
            }, token);
        }

        /// <summary>
        /// ANALYZE with no target covers every table in the current database that the user may
        /// analyze. CommandTimeout 0 removes the time limit, since the run time grows with the data
        /// size.
        /// </summary>
        private static async Task ComputeStatisticsAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Сбор статистики");
            using (var command = new NpgsqlCommand("analyze", (NpgsqlConnection) connection)
            {
                CommandTimeout = 0
            })
                await command.ExecuteNonQueryAsync(token);
        }

        /// <summary>
        /// REINDEX DATABASE needs the current database's name, which is quoted as an identifier
        /// with embedded double quotes doubled; for example, my"db becomes "my""db". CommandTimeout
        /// 0 removes the time limit for this potentially long rebuild.
        /// </summary>
        private static async Task RebuildIndexesAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Переиндексирование данных");
            using (var command =
                new NpgsqlCommand("reindex database \"" + connection.Database?.Replace("\"", "\"\"") + "\"",
                    (NpgsqlConnection) connection)
                {
                    CommandTimeout = 0
                })
                await command.ExecuteNonQueryAsync(token);
        }

        /// <summary>
        /// Runs the blocking ALTER TABLE loop on the thread pool so the caller's thread is not held
        /// while every listed trigger is disabled.
        /// </summary>
        private static async Task DisableTriggersAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Отключение триггеров базы данных");
            await Task.Run(() => { ChangeTriggersStatus((NpgsqlConnection) connection, false); }, token);
        }

        /// <summary>
        /// Mirror of DisableTriggersAsync with enable set to true, walking the same list in the
        /// same order.
        /// </summary>
        private static async Task EnableTriggersAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Включение триггеров базы данных");
            await Task.Run(() => { ChangeTriggersStatus((NpgsqlConnection) connection, true); }, token);
        }

        /// <summary>
        /// Builds statements such as "alter table staff.pass disable trigger tr_pass_bd", one new
        /// command per entry. They run one at a time, so an exception on an entry leaves earlier
        /// triggers changed and later ones as they were.
        /// </summary>
        private static void ChangeTriggersStatus(NpgsqlConnection connection, bool enable)
        {
            var modifier = enable ? "enable" : "disable";
            foreach (var (tableName, triggerName) in TriggersInfo)
            {
                using (var command = new NpgsqlCommand("alter table " + tableName + " " + modifier + " trigger " + triggerName,
                    connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Unlike the listed handlers, this is synchronous and sets a single sequence to a value
        /// the caller supplies. Example: with nextValue 100, the next nextval on that sequence
        /// returns 100. Both values are bound as parameters, and CommandTimeout 0 removes the time
        /// limit.
        /// </summary>
        public void UpdateSequenceByNextValue(NpgsqlConnection connection, string sequenceName, long nextValue)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandTimeout = 0;
                command.CommandText = UpdateSequenceByValueText;
                command.Parameters.AddWithValue("sequenceName", sequenceName);
                command.Parameters.AddWithValue("nextValue", nextValue);
                command.ExecuteNonQuery();
            }
        }
    }
}
