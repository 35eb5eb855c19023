/*
 * Runs maintenance steps on an Oracle schema through ODP.NET: it switches a fixed set of triggers
 * off or on, moves sequences forward so they do not reissue key values already in their tables,
 * rebuilds the schema's indexes and gathers statistics. GetOperationsHandlers hands these steps
 * out as named delegates. Each handler reports one progress message and then does its blocking
 * database work inside Task.Run on the connection it is given. The trigger and statistics steps
 * send their statements through ExecuteDdl. Both sequence paths share the same PL/SQL steps, held
 * in two script constants. UpdateSequenceByNextValue is a synchronous public entry point for
 * moving a single sequence.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oracle.ManagedDataAccess.Client;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts
{
    /// <summary>
    /// Exposes the steps to the import pipeline as an IImportPart; apart from RebuildIndexesAsync,
    /// which reads the import context, all of its handlers are static.
    /// </summary>
    public class ServicePart : IImportPart
    {
        #region Triggers

        /// <summary>
        /// Triggers that DisableTriggersAsync and EnableTriggersAsync handle, in list order, one
        /// statement per trigger. The last entry keeps its double quotes so Oracle treats it as a
        /// case-sensitive lowercase name; the other, unquoted names are resolved in upper case.
        /// </summary>
        private static readonly List<string> Triggers = new List<string>
        {
            "TR_ABSENCE_COMMENTS_BI", "TR_ABSENCE_REASON_BI", "TR_ACCLNAME_AI", "TR_ACCLNAME_BD",
            "TR_ACCLNAME_BI", "TR_ACCLNAME_BI_HISTORY", "TR_ACCLNAME_BU", "TR_ACCLNAME_BUD_HISTORY",
            "TR_ALARM_REASON_BI", "TR_ALARM_REASON_BI_HISTORY", "TR_ALARM_REASON_BUD_HISTORY", "TR_ATTACHEDCAMS_BI",
            "TR_ATTENDANCE_AI", "TR_ATTENDANCE_BI", "TR_BIO_PERSON_AIUD_RPB", "TR_BIO_PERSON_BI", "TR_BIO_READERS_BI",
            "TR_BMSGCONFIRM_BI", "TR_BMSG_AD_DELETE_REFERENCES", "TR_BMSG_BI", "TR_B_AUDIT_FILTER_FRAGMENTS_BI",
            "TR_CARD_AU_RPB", "TR_CARD_BD_RPB", "TR_CARD_BI_HISTORY", "TR_CARD_BUD_HISTORY", "TR_CARS_BI",
            "TR_CARS_BI_HISTORY", "TR_CARS_BU", "TR_CARS_BUD_HISTORY", "TR_CAR_PASS_BI", "TR_CAR_PASS_BI_HISTORY",
            "TR_CAR_PASS_BUD_HISTORY", "TR_CAR_PASS_ITEM_BI", "TR_CHANGE_ACCL_BI", "TR_CHANGE_BIO_BI",
            "TR_CHANGE_DOORZONE_BI", "TR_CHANGE_HOLIDAYS_BI", "TR_CHANGE_LIST_ID", "TR_CHANGE_OPSGROUP_BI",
            "TR_CHANGE_PACCLEV_BI", "TR_CHANGE_PASS_BI", "TR_CHANGE_PASS_OPSGROUP_BI", "TR_CHANGE_PERSON_PHOTO_BI",
            "TR_CHANGE_PROFILES_BI", "TR_CHANGE_TMZONES_BI", "TR_CMN_CONSTANTS_AU", "TR_CMN_CONSTANTS_BIU_AUDIT",
            "TR_CMN_CONST_GROUP_BIU_AUDIT", "TR_CMN_LONG_OPS_BIU_AUDIT", "TR_CPASS_BI", "TR_DB_HISTORY_BI",
            "TR_DESKTOP_READERS_BI", "TR_DEVICEMENUDEFINITION_BI", "TR_DEVICES_BI", "TR_DEVICES_BI_HISTORY",
            "TR_DEVICES_BUD_HISTORY", "TR_DEVTYPEFILTER_CONTENT_BI", "TR_DICTVALS_AIU_RPB", "TR_DICTVALS_BD_RPB",
            "TR_DICTVALS_BIU", "TR_DICTVALS_BI_HISTORY", "TR_DICTVALS_BUD_HISTORY", "TR_DICTVALS_BU_REPL",
            "TR_DOORZONE_BI", "TR_DZDEF_BI", "TR_DZMSG_BI", "TR_EXP_PHOTO_BI", "TR_EXP_PHOTO_LOG_BI", "TR_GLOBPARAMS_BI",
            "TR_HOLIDAYS_BI", "TR_HOLIDAYS_BU", "TR_LASTPLACE_BU", "TR_MAIL_ACCEPTS_BI", "TR_MAIL_MLISTS_BI",
            "TR_MAPSETS_BI", "TR_MAPS_BI", "TR_MAP_CONTENT_BI", "TR_MAP_DEVICES_BI", "TR_MAP_POLY_BI", "TR_MAP_PRESET_BI",
            "TR_MAP_PROP_BI", "TR_MAT_VALUES_PASS_BI", "TR_MAT_VALUE_BI", "TR_MESSAGES_BI_ERROR", "TR_MESSAGES_BU",
            "TR_MSGTEXT_BI", "TR_MSGTYPES_BI", "TR_NET_BD", "TR_NET_BI", "TR_NET_BI_HISTORY", "TR_NET_BU",
            "TR_NET_BUD_HISTORY", "TR_OPERPROFILE_AI", "TR_OPERPROFILE_BD", "TR_OPERPROFILE_BI", "TR_OPERPROFILE_BU",
            "TR_OPERS_AIU_ATDPRO", "TR_OPERS_BD", "TR_OPERS_BI", "TR_OPERS_BI_HISTORY", "TR_OPERS_BU",
            "TR_OPERS_BUD_HISTORY", "TR_OPSGROUP_BI", "TR_PASS_AIU", "TR_PASS_AI_RPB", "TR_PASS_AU_RPB", "TR_PASS_BD",
            "TR_PASS_BD_RPB", "TR_PASS_BI", "TR_PASS_BI_HISTORY", "TR_PASS_BUD_HISTORY", "TR_PASS_BU_REPL",
            "TR_PASS_SET_BI", "TR_PERSONFNAME_BI", "TR_PERSON_AIU_RPB", "TR_PERSON_AU", "TR_PERSON_BD",
            "TR_PERSON_BD_RPB", "TR_PERSON_BIU_UPPER", "TR_PERSON_BI_HISTORY", "TR_PERSON_BUD_HISTORY",
            "TR_PERSON_BU_REPL", "TR_PERSON_LIST_BI", "TR_PROFILE_BI", "TR_PROFILE_DEVTYPES_BI", "TR_PROFILE_TYPE_BI",
            "TR_REGIONS_AI", "TR_REGIONS_BUD", "TR_REGIONS_DICTVALS_BI", "TR_REGIONS_PROFILE_BI", "TR_REP_ERROR_BI",
            "TR_REP_EVENT_FILTER_BI", "TR_REP_MSG_BI", "TR_RGVIEWSTATE_BI", "TR_RPB_BRANCHES_AD", "TR_RPB_BRANCHES_AIU",
            "TR_RPB_BRANCHES_BD", "TR_RPB_BRANCHES_BI", "TR_RPB_BRANCH_CHANGES_BI", "TR_RPB_GLOBAL_ACCESS_LVLS_AIU",
            "TR_RPB_GLOBAL_ACCESS_LVLS_BD", "TR_RPB_GLOBAL_ACCESS_LVLS_BI", "TR_RPB_HISTORY_BI",
            "TR_RPB_PASS_GLOBAL_LEVELS_AIUD", "TR_RPB_PASS_TARGETS_AIUD", "TR_RPB_V_PASS_TARGETS_IU", "TR_RPC_BRANCHES_AU",
            "TR_RPC_CHANGES_BI", "TR_RPC_CHANGE_TARGETS_BIU", "TR_RPC_HISTORY_BI", "TR_RPTCAPTIONS_BI", "TR_RPTCOMMON_BI",
            "TR_RPTDATEUNITS_BI", "TR_RPTGROUPS_BI", "TR_RPTPERIODS_BI", "TR_RP_REPORTS_BIU_AUDIT",
            "TR_RP_REPORT_PERIODS_BIU_AUDIT", "TR_SCACTION_BI", "TR_SUBDEVGROUP_TYPE_BI", "TR_SUBDEVID_AI",
            "TR_SUBDEVID_BD", "TR_SUBDEVID_BI_OPERNO", "TR_SUBDEVID_BI_SDN", "TR_SUBDEVID_BUD_HISTORY",
            "TR_TIMETABLE_BI", "TR_TMZONES_AD", "TR_TMZONES_AU", "TR_TMZONES_BI", "TR_TMZONES_DELETE",
            "TR_TMZONES_INSERT", "TR_TMZONES_UPDATE", "TR_USER_ACTIONS_BIU", "TR_USER_PROT_BI", "TR_USER_PROT_BI_OPERNO",
            "TR_UT_APPLICATIONS_BI", "TR_UT_APP_FORMS_BI", "TR_UT_ATTENDANCE_BI", "TR_UT_DOCTYPE_BI",
            "TR_UT_DOCUMENTS_AIU_CHK_UNIQUE", "TR_UT_DOCUMENTS_AU", "TR_UT_DOCUMENTS_BI", "TR_UT_DOCUMENTS_BU_CHK_IN_USE",
            "TR_UT_FORM_ITEMS_BI", "TR_UT_INTERVAL_TYPES_BD", "TR_UT_INTERVAL_TYPES_BIU_AUDIT", "TR_UT_INTERVAL_TYPES_BU",
            "TR_UT_LINES_BD", "TR_UT_LINES_BI", "TR_UT_LINES_BIU_AUDIT", "TR_UT_LINES_BU", "TR_UT_LINES_DEP_BI",
            "TR_UT_LINE_ITEMS_BIU_AUDIT", "TR_UT_REGIMES_BI", "TR_UT_REGIMES_BIU_AUDIT", "TR_UT_REGIMES_BU",
            "TR_UT_REGIME_INTS_BIU_AUDIT", "TR_UT_REGIME_TEMPL_BIU_AUDIT", "TR_UT_ROLES_BD", "TR_UT_ROLES_BI",
            "TR_UT_ROLES_BU", "TR_UT_SHTAT_BIU_AUDIT", "TR_UT_SHTAT_BI_PERSONID", "TR_UT_SHTAT_TRANSFER_MANUAL_BI",
            "TR_UT_SYNC_ERRORS_BI", "TR_UT_WORKDAYS_ADD_AIUD_LOG", "TR_UT_WORKDAYS_ADD_BIU_AUDIT", "TR_UT_WORKDAYS_BIU_AUDIT",
            "TR_VPASS_BI", "TR_VPASS_C_BI", "TR_V_RPTCOMPUTERS_UPDATE", "TR_V_RPTDEP_UPDATE", "TR_V_RPTEVENTS_UPDATE",
            "TR_V_RPTOBJECTS_UPDATE", "TR_V_RPTUSERS_UPDATE", "TR_V_TIME_BLOCKS_ZONES_DELETE", "TR_V_TIME_BLOCKS_ZONES_INSERT",
            "TR_V_TIME_BLOCKS_ZONES_UPDATE", "TR_V_UT_REPORTS_ROLES_IFU", "TR_V_UT_USER_ROLES_IFU", "TR_WORKSHEDULE_BI",
            "TR_WORKSHEDULE_ELEM_BI", "TR_WORKSHEDULE_PATTERN_BI", "\"tr_ws_bi\""
        };

        #endregion

        #region Sequences

        /// <summary>
        /// Each tuple links a sequence to the table and column whose MAX + 1 the sequence is moved
        /// up to. One table can appear more than once, as MAPS does for both MAP_ID and ORDER_NO.
        /// The script pastes the names directly into dynamic SQL, so they must be plain identifiers
        /// of the connected schema.
        /// </summary>
        private static readonly List<(string sequenceName, string tableName, string columnName)> SequencesInfo =
            new List<(string, string, string)>
            {
                ("GACCLNAME", "ACCLNAME", "ACCESSLEVEL"), ("GBCONSTS", "BCONSTS", "ID"), ("GCARD", "CARD", "CARDID"),
                ("GDICTVALS", "DICTVALS", "DICTVALID"), ("GGLOBPARAMS", "GLOBPARAMS", "SID"), ("GMSGTEXT", "MSGTEXT", "MSGTEXTID"),
                ("GPERSON", "PERSON", "PERSONID"), ("GTMZONES", "TIME_ZONES", "ZONENO"), ("SQ_CARS", "CARS", "CARS_ID"),
                ("SQ_DEVICES", "DEVICES", "DEVICEPORTNO"), ("SQ_DEVTYPEFILTER_CONTENT", "DEVTYPEFILTER_CONTENT", "DTFC_ID"),
                ("SQ_DMD", "DEVICEMENUDEFINITION", "DEFINITIONID"), ("SQ_DOORZONE", "DOORZONE", "DOORZONENO"), ("SQ_DZDEF", "DZDEF", "ID"),
                ("SQ_DZMSG", "DZMSG", "DZMSGID"), ("SQ_MAP_CONTENT", "MAP_CONTENT", "MAP_CONTENT_ID"),
                ("SQ_MAP_DEVICES", "MAP_DEVICES", "MDEV_ID"), ("SQ_MAP_POLY", "MAP_POLY", "POLY_ID"),
                ("SQ_MAP_PROP", "MAP_PROP", "MAP_PROP_ID"), ("SQ_MAPS", "MAPS", "MAP_ID"), ("SQ_MAPSETS", "MAPSETS", "MAPSETID"),
                ("SQ_MAPSORDER", "MAPS", "ORDER_NO"), ("SQ_MESSAGES", "MESSAGES", "MESSAGEID"), ("SQ_MSGTYPES", "MSGTYPES", "ID"),
                ("SQ_NET", "NET", "SOCKETPORT"), ("SQ_OPERPROFILE", "OPERPROFILE", "PROFILEID"), ("SQ_OPERS", "OPERS", "OPERNO"),
                ("SQ_OPSGROUP", "OPSGROUP", "OPSG_ID"), ("SQ_OPSGROUP_HW_CONTENT", "OPSGROUP_HW_CONTENT", "OPSG_HWC_ID"),
                ("SQ_OPSGROUP_SW_CONTENT", "OPSGROUP_SW_CONTENT", "OPSG_SWC_ID"), ("SQ_PASS", "PASS", "PASSID"),
                ("SQ_PASS_SET", "PASS_SET", "SETID"), ("SQ_PASS_SET_DEF", "PASS_SET_DEF", "DEFID"), ("SQ_PERSONFNAME", "PERSONFNAME", "ID"),
                ("SQ_PRIORS", "PRIORS", "ID"), ("SQ_PROFDEVICE_ID", "PROFILE_DEVICES", "PD_ID"),
                ("SQ_PROFDEVTYPE_ID", "PROFILE_DEVTYPES", "PDT_ID"), ("SQ_PROFILE_ID", "PROFILE", "PRF_ID"),
                ("SQ_PROFILE_TYPE_ID", "PROFILE_TYPE", "PT_ID"), ("SQ_PROFPASS_ID", "PROFILE_PASS", "PS_ID"),
                ("SQ_SCCONT", "SCCONT", "SCCONTID"), ("SQ_SCREACT", "SCRIPT_TRIGGER", "TRIGGER_ID"),
                ("SQ_SCRESTRICTEDPROFILES", "SCRESTRICTPROFILES", "ID"), ("SQ_SUBDEVGROUP_CONTENT", "SUBDEVGROUP_CONTENT", "SDGC_PK"),
                ("SQ_SUBDEVGROUP_TYPE", "SUBDEVGROUP_TYPE", "GROUPTYPEID"), ("SQ_SUBDEVID", "SUBDEVID", "SDN"),
                ("SQ_SUBDEVID_PERMISSIONS", "SUBDEVID_PERMISSIONS", "ID")
            };

        /// <summary>
        /// Takes the target as MAX(column) + 1 and returns without change when that is NULL, which
        /// is the case for an empty table. It turns caching off before it reads LAST_NUMBER, so the
        /// stored value is the real next number and not the top of a cached range. Example: MAX =
        /// 99 gives a target of 100; if LAST_NUMBER is 40 the shift is 60, the step is set to 60
        /// for one NEXTVAL and then put back to 1. If the shift is zero or less, the sequence is
        /// left as it was. The block has no exception handler, so a missing sequence or table
        /// raises an error that reaches the caller.
        /// </summary>
        private const string UpdateSequenceProcedureText =
@"
DECLARE
    VSEQUENCE_NAME          VARCHAR2(30 CHAR);
    VTABLE_NAME             VARCHAR2(30 CHAR);
    VCOLUMN_NAME            VARCHAR2(30 CHAR);
    VLAST_NUMBER            NUMBER;
    LAST_NUMBER             NUMBER;
    CACHE_SIZE              NUMBER;
    SHIFT_VALUE             NUMBER;
    SELECT_NEXTVAL_SQL_TEXT VARCHAR2(100 CHAR);
    RES_ID                  NUMBER;
  BEGIN
    BEGIN
      VSEQUENCE_NAME := :pSequenceName;
      VTABLE_NAME := :pTableName;
      VCOLUMN_NAME := :pColumnName;

      EXECUTE IMMEDIATE('SELECT MAX('||VCOLUMN_NAME||') + 1 FROM '||VTABLE_NAME) INTO VLAST_NUMBER;

      IF VLAST_NUMBER IS NULL then
        return;
      END IF; 

      SELECT US.CACHE_SIZE INTO CACHE_SIZE FROM USER_SEQUENCES US WHERE US.SEQUENCE_NAME = VSEQUENCE_NAME;
      
      IF CACHE_SIZE > 0 THEN
        EXECUTE IMMEDIATE('ALTER SEQUENCE '||VSEQUENCE_NAME||' NOCACHE ');
      END IF;
      
      SELECT US.LAST_NUMBER INTO LAST_NUMBER FROM USER_SEQUENCES US WHERE US.SEQUENCE_NAME = VSEQUENCE_NAME;
      
      SHIFT_VALUE := VLAST_NUMBER - LAST_NUMBER;

      IF SHIFT_VALUE <= 0 THEN
        IF CACHE_SIZE > 0 THEN
          EXECUTE IMMEDIATE('ALTER SEQUENCE '||VSEQUENCE_NAME||' CACHE '||TO_CHAR(CACHE_SIZE));
        END IF;
        return;  
      END IF;
      
      EXECUTE IMMEDIATE('ALTER SEQUENCE '||VSEQUENCE_NAME||' INCREMENT BY '||TO_CHAR(SHIFT_VALUE));
      
      EXECUTE IMMEDIATE('SELECT '||VSEQUENCE_NAME||'.NEXTVAL FROM DUAL') INTO RES_ID;
      
      EXECUTE IMMEDIATE('ALTER SEQUENCE '||VSEQUENCE_NAME||' INCREMENT BY 1');
      IF CACHE_SIZE > 0 THEN
        EXECUTE IMMEDIATE('ALTER SEQUENCE '||VSEQUENCE_NAME||' CACHE '||TO_CHAR(CACHE_SIZE));
      END IF;
--     EXCEPTION
--       WHEN OTHERS THEN
--         NULL;
    END;
  END;";

        /// <summary>
        /// Same steps as UpdateSequenceProcedureText, but the target comes from pLastNumber and not
        /// from a table. The sequence is never moved backwards: when LAST_NUMBER is already at or
        /// above the target, only the cache setting is put back.
        /// </summary>
        private const string UpdateSequenceByValueText =
@"
DECLARE
    VSEQUENCE_NAME          VARCHAR2(30 CHAR);
    VLAST_NUMBER            NUMBER;
    LAST_NUMBER             NUMBER;
    CACHE_SIZE              NUMBER;
    SHIFT_VALUE             NUMBER;
    SELECT_NEXTVAL_SQL_TEXT VARCHAR2(100 CHAR);
    RES_ID                  NUMBER;
  BEGIN
    BEGIN
      VSEQUENCE_NAME := :pSequenceName;
      VLAST_NUMBER := :pLastNumber;

      SELECT US.CACHE_SIZE INTO CACHE_SIZE FROM USER_SEQUENCES US WHERE US.SEQUENCE_NAME = VSEQUENCE_NAME;
      
      IF CACHE_SIZE > 0 THEN
        EXECUTE IMMEDIATE('ALTER SEQUENCE '||VSEQUENCE_NAME||' NOCACHE ');
      END IF;
      
      SELECT US.LAST_NUMBER INTO LAST_NUMBER FROM USER_SEQUENCES US WHERE US.SEQUENCE_NAME = VSEQUENCE_NAME;
      
      SHIFT_VALUE := VLAST_NUMBER - LAST_NUMBER;

      IF SHIFT_VALUE <= 0 THEN
        IF CACHE_SIZE > 0 THEN
          EXECUTE IMMEDIATE('ALTER SEQUENCE '||VSEQUENCE_NAME||' CACHE '||TO_CHAR(CACHE_SIZE));
        END IF;
        return;  
      END IF;
      
      EXECUTE IMMEDIATE('ALTER SEQUENCE '||VSEQUENCE_NAME||' INCREMENT BY '||TO_CHAR(SHIFT_VALUE));
      
      EXECUTE IMMEDIATE('SELECT '||VSEQUENCE_NAME||'.NEXTVAL FROM DUAL') INTO RES_ID;
      
      EXECUTE IMMEDIATE('ALTER SEQUENCE '||VSEQUENCE_NAME||' INCREMENT BY 1');
      IF CACHE_SIZE > 0 THEN
        EXECUTE IMMEDIATE('ALTER SEQUENCE '||VSEQUENCE_NAME||' CACHE '||TO_CHAR(CACHE_SIZE));
      END IF;
--     EXCEPTION
--       WHEN OTHERS THEN
--         NULL;
    END;
  END;";

        #endregion

        /// <summary>
        /// Read only by RebuildIndexesAsync, which needs the provider's user name as the schema to
        /// scan.
        /// </summary>
        private readonly IImportContext _importContext;

        public ServicePart(
            IImportContext importContext)
        {
            _importContext = importContext;
        }

        /// <summary>
        /// Built lazily by an iterator; the caller chooses which steps to run and when. Every
        /// handler casts the connection to OracleConnection, so it must be an open Oracle
        /// connection or the cast throws.
        /// </summary>
        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("DisableTriggers", DisableTriggersAsync);
            yield return ("EnableTriggers", EnableTriggersAsync);
            yield return ("UpdateSequences", UpdateSequencesAsync);
            yield return ("RebuildIndexes", RebuildIndexesAsync);
            yield return ("ComputeStatistics", ComputeStatisticsAsync);
        }

        #region Private Methods

        /// <summary>
        /// Updates every entry of SequencesInfo in one pass on a pool thread. The token only stops
        /// the work before Task.Run starts it; once the loop runs, it does not check for
        /// cancellation.
        /// </summary>
        private static async Task UpdateSequencesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Обновление значений последовательностей базы данных");

            await Task.Run(() =>
                {
                    // One command is built once and run once per sequence, with only the parameter
                    // values changed between runs.
                    using (var command = new OracleCommand(UpdateSequenceProcedureText, (OracleConnection)connection))
                    {
                        // The script refers to its parameters by their :name placeholders, so
                        // binding is done by name and not by position.
                        command.BindByName = true;

                        var pSequenceName = command.Parameters.Add("pSequenceName", OracleDbType.Varchar2, ParameterDirection.Input);
                        var pTableName = command.Parameters.Add("pTableName", OracleDbType.Varchar2, ParameterDirection.Input);
                        var pColumnName = command.Parameters.Add("pColumnName", OracleDbType.Varchar2, ParameterDirection.Input);

                        foreach (var (sequenceName, tableName, columnName) in SequencesInfo)
                        {
                            pSequenceName.Value = sequenceName;
                            pTableName.Value = tableName;
                            pColumnName.Value = columnName;

                            // Runs one complete PL/SQL block for the current sequence. An error
                            // here stops the loop, and the sequences after it in the list are not
                            // updated.
                            command.ExecuteNonQuery();
                        }
                    }
                }, token);
        }

        /// <summary>
        /// Runs the P_COMMON.CREATE_STATISTICS procedure; ExecuteDdl wraps its anonymous block in a
        /// second block through EXECUTE IMMEDIATE.
        /// </summary>
        private static async Task ComputeStatisticsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Сбор статистики базы данных");

            await Task.Run(() => { ExecuteDdl((OracleConnection)connection, "BEGIN P_COMMON.CREATE_STATISTICS; END;"); }, token);
        }

        /// <summary>
        /// Instance method, because the schema name comes from the import context's provider.
        /// </summary>
        private async Task RebuildIndexesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Переиндексирование данных");

            await Task.Run(
                () =>
                    {
                        // Every index name is read into this list before any rebuild starts, so
                        // the data reader is closed before the ALTER INDEX statements run on the
                        // same connection.
                        var indexes = new List<string>();

                        // pSchemaName is bound twice, once to prefix each name and once to filter
                        // by owner; with BindByName one parameter serves both. Indexes on
                        // temporary tables are left out, and so are LOB indexes, which Oracle
                        // does not let be rebuilt.
                        const string indexesQuery =
@"select :pSchemaName || '.' || AI.INDEX_NAME INDEX_NAME
  from ALL_INDEXES AI, ALL_TABLES AT
 where UPPER(AI.OWNER) = UPPER(:pSchemaName)
   and UPPER(AI.OWNER) = UPPER(AT.OWNER)
   and AT.TABLE_NAME = AI.TABLE_NAME
   and AT.TEMPORARY = 'N'
   and AI.INDEX_TYPE <> 'LOB'";

                        using (var command = new OracleCommand(indexesQuery, (OracleConnection)connection))
                        {
                            command.BindByName = true;
                            // The provider must be an OracleDbProvider, or this cast throws. Its
                            // UserName is used both to filter indexes by owner and as the prefix
                            // of each name.
                            command.Parameters.Add("pSchemaName", ((OracleDbProvider)_importContext.DbProvider).UserName);
                            using (var dataReader = command.ExecuteReader())
                            {
                                while (dataReader.Read())
                                    indexes.Add(dataReader.GetString(0));
                            }                            
                        }

                        // Example: for user APP and index PK_PERSON this builds "alter index
                        // APP.PK_PERSON rebuild". Each index gets its own command, and the first
                        // failure ends the loop.
                        foreach (var ddlText in indexes.Select(index => $"alter index {index} rebuild"))
                            using (var command = new OracleCommand(ddlText, (OracleConnection)connection))
                                command.ExecuteNonQuery();
                    }, token);
        }

        /// <summary>
        /// Puts the text inside a single-quoted EXECUTE IMMEDIATE literal. For example, "ALTER
        /// TRIGGER TR_NET_BI DISABLE" becomes BEGIN EXECUTE IMMEDIATE('ALTER TRIGGER TR_NET_BI
        /// DISABLE'); END;. The text therefore must not contain a single quote, because one would
        /// end the literal.
        /// </summary>
        private static void ExecuteDdl(OracleConnection connection, string text)
        {
            using (var command = new OracleCommand($@"BEGIN EXECUTE IMMEDIATE('{text}'); END;", connection))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// Sends one ALTER TRIGGER ... DISABLE per name in Triggers. If a statement fails, the
        /// exception leaves the loop, and the triggers after it keep their current state.
        /// </summary>
        private static async Task DisableTriggersAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Отключение триггеров базы данных");

            await Task.Run(
                () =>
                    {
                        foreach (var triggerName in Triggers)
                            ExecuteDdl((OracleConnection)connection, $@"ALTER TRIGGER {triggerName} DISABLE");
                    }, token);
        }

        /// <summary>
        /// Reverses DisableTriggersAsync over the same list and in the same order, with the same
        /// effect when a statement fails part way.
        /// </summary>
        private static async Task EnableTriggersAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Включение триггеров базы данных");

            await Task.Run(
                () =>
                    {
                        foreach (var triggerName in Triggers)
                            ExecuteDdl((OracleConnection)connection, $@"ALTER TRIGGER {triggerName} ENABLE");
                    }, token);
        }

        #endregion

        /// <summary>
        /// Moves one sequence so that its LAST_NUMBER reaches nextValue, running synchronously on
        /// the caller's thread. Example: nextValue 500 with LAST_NUMBER 120 gives a step of 380 for
        /// one NEXTVAL; with LAST_NUMBER 600 nothing changes.
        /// </summary>
        public void UpdateSequenceByNextValue(OracleConnection connection, string sequenceName, long nextValue)
        {
            using (var command = new OracleCommand(UpdateSequenceProcedureText, connection)
                                 {
                                     BindByName = true
                                 })
            {
                // The constructor first receives the table-based script, but this line replaces it
                // before execution. The by-value script is therefore the one that runs, and it
                // takes just the two parameters bound below.
                command.CommandText = UpdateSequenceByValueText;
                command.Parameters.Add("pSequenceName", OracleDbType.Varchar2, sequenceName, ParameterDirection.Input);
                command.Parameters.Add("pLastNumber", OracleDbType.Int64, nextValue, ParameterDirection.Input);
                command.ExecuteNonQuery();
            }
        }

    }
}
