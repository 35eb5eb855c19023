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

namespace QuariVex.DatabaseProviders.Oracle.Parts.Operators
{
    /// <summary>
    /// Clears operator profiles and reloads them into OPERPROFILE from the prepared export and from
    /// the profiles cloned during preparation, then adds the administrator and ATDPRO profiles when
    /// missing and gives profiles without a plan set the lowest existing one.
    /// </summary>
    public class OperatorProfilePart : IImportPart
    {
        private const int AdminProfileId = 7;
        private const string AdminProfileName = "Администраторы";
        private const string AtdProProfileName = "ATDPRO";

        /// <summary>
        /// Adds the administrator profile with the fixed id 7 unless a profile 7 was imported.
        /// </summary>
        private const string InsertAdminProfileIfNotExistsSql =
@"INSERT INTO OPERPROFILE
  (PROFILEID, PROFILENAME, AUTOSWITCH, MAPSWITCHPRIOR, MINTROUBLEPRIOR, MSGVIEWFLAGS,
   EXTMSGVIEWFLAGS, EXTMSGCLOSETIME, TOOLPANELS, LBOXMODE)
  SELECT :pProfileId, :pProfileName, :pAutoSwitch, :pMapSwitchPrior, :pMinTroublePrior, :pMsgViewFlags,
         :pExtMsgViewFlags, :pExtMsgCloseTime, :pToolPanels, :pLboxMode
    FROM DUAL
   WHERE NOT EXISTS (SELECT 1 FROM OPERPROFILE WHERE PROFILEID = :pProfileId)";

        /// <summary>
        /// Adds ATDPRO with the next free id, MAX(PROFILEID) + 1, unless a profile of that name
        /// exists in any letter case.
        /// </summary>
        private const string InsertAtdProProfileIfNotExistsSql =
@"INSERT INTO OPERPROFILE
  (PROFILEID, PROFILENAME, AUTOSWITCH, MAPSWITCHPRIOR, MINTROUBLEPRIOR, MSGVIEWFLAGS,
   EXTMSGVIEWFLAGS, EXTMSGCLOSETIME, TOOLPANELS, LBOXMODE)
  SELECT t.MAXID, :pProfileName, :pAutoSwitch, :pMapSwitchPrior, :pMinTroublePrior, :pMsgViewFlags,
         :pExtMsgViewFlags, :pExtMsgCloseTime, :pToolPanels, :pLboxMode
    FROM (SELECT MAX(o.PROFILEID) + 1 MAXID FROM OPERPROFILE o) t
   WHERE NOT EXISTS (SELECT 1 FROM OPERPROFILE WHERE UPPER(PROFILENAME) = :pProfileName)";

        private readonly IImportContext _importContext;

        public OperatorProfilePart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("ClearOperatorsProfiles", ClearOperatorsProfilesAsync);
            yield return ("ImportOperatorsProfiles", ImportOperatorsProfilesAsync);
        }

        /// <summary>
        /// Maps the operProfile attributes, which carry OPERPROFILE's own column names.
        /// </summary>
        private static readonly OracleDbEntity OperatorProfileEntity = new OracleDbEntity("operProfile", "OPERPROFILE",
            new OracleDbEntity.Field("PROFILEID", OracleDbType.Int32),
            new OracleDbEntity.Field("PROFILENAME", OracleDbType.Varchar2),
            new OracleDbEntity.Field("AUTOSWITCH", OracleDbType.Int32),
            new OracleDbEntity.Field("MAPSWITCHPRIOR", OracleDbType.Int32),
            new OracleDbEntity.Field("MINTROUBLEPRIOR", OracleDbType.Int32),
            new OracleDbEntity.Field("MSGVIEWFLAGS", OracleDbType.Int32),
            new OracleDbEntity.Field("EXTMSGVIEWFLAGS", OracleDbType.Int32),
            new OracleDbEntity.Field("EXTMSGCLOSETIME", OracleDbType.Int32),
            new OracleDbEntity.Field("TOOLPANELS", OracleDbType.Int32),
            new OracleDbEntity.Field("LBOXMODE", OracleDbType.Int32),
            new OracleDbEntity.Field("MAPSETID", OracleDbType.Int32));

        private static async Task ClearOperatorsProfilesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Удаление ранее добавленных профилей операторов");

            await Task.Run(() =>
            {
                // Profiles with id 0 or below are kept.
                using (var command = new OracleCommand("DELETE FROM OPERPROFILE WHERE PROFILEID > :pProfileId", (OracleConnection)connection) { BindByName = true })
                {
                    command.Parameters.Add("pProfileId", OracleDbType.Int32, 0, ParameterDirection.Input);
                    command.ExecuteNonQuery();
                }
            }, token);
        }

        private async Task ImportOperatorsProfilesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт профилей операторов");

            await Task.Run(() =>
            {
                var oracleConnection = (OracleConnection)connection;

                ImportProfiles(oracleConnection, ExportEntityType.OperatorProfiles, null);

                // The cloned profiles' file is optional.
                ImportProfiles(oracleConnection, ExportEntityType.OperatorProfileClones,
                    () => progress.NotifyProgress("Добавление профилей операторов, созданных во время подготовки полномочий для профилей операторов"));

                // Run after both imports, so imported ids and names decide whether the fixed
                // profiles are added.
                using (var command = new OracleCommand(InsertAdminProfileIfNotExistsSql, oracleConnection) { BindByName = true })
                {
                    command.Parameters.Add("pProfileId", OracleDbType.Int32, AdminProfileId, ParameterDirection.Input);
                    AddFixedProfileParameters(command, AdminProfileName, msgViewFlags: 543, extMsgViewFlags: 534, extMsgCloseTime: 10, toolPanels: 31);
                    command.ExecuteNonQuery();
                }

                using (var command = new OracleCommand(InsertAtdProProfileIfNotExistsSql, oracleConnection) { BindByName = true })
                {
                    AddFixedProfileParameters(command, AtdProProfileName, msgViewFlags: 0, extMsgViewFlags: 0, extMsgCloseTime: 0, toolPanels: 0);
                    command.ExecuteNonQuery();
                }

                // Profiles without a plan set get the lowest existing one; with no MAPSETS rows
                // they stay null.
                using (var command = new OracleCommand(
                    "UPDATE OPERPROFILE" +
                    "   SET MAPSETID = (SELECT MIN(MAPSETID) FROM MAPSETS)" +
                    " WHERE MAPSETID IS NULL",
                    oracleConnection))
                {
                    command.ExecuteNonQuery();
                }
            }, token);
        }

        /// <summary>
        /// Inserts every operProfile of the file; a missing file is skipped, and onFileFound runs
        /// only when the file exists.
        /// </summary>
        private void ImportProfiles(OracleConnection connection, ExportEntityType entityType, Action onFileFound)
        {
            using (var xmlReader = _importContext.GetEntityReader(entityType))
            {
                if (xmlReader == null)
                {
                    return;
                }

                onFileFound?.Invoke();

                while (xmlReader.Read())
                {
                    if (!xmlReader.Name.Equals("operProfile"))
                    {
                        continue;
                    }

                    var el = XElement.Load(xmlReader.ReadSubtree());
                    try
                    {
                        OperatorProfileEntity.Insert(connection, el);
                    }
                    catch (Exception ex)
                    {
                        var lineInfo = (IXmlLineInfo)xmlReader;
                        throw new ImportException(ex, entityType.ToString(), el) { LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition };
                    }
                }
            }
        }

        /// <summary>
        /// The fixed profiles differ only in name and message/tool-panel settings; auto switch,
        /// priorities and list-box mode are 0 for both.
        /// </summary>
        private static void AddFixedProfileParameters(OracleCommand command, string profileName, int msgViewFlags, int extMsgViewFlags, int extMsgCloseTime, int toolPanels)
        {
            command.Parameters.Add("pProfileName", OracleDbType.Varchar2, profileName, ParameterDirection.Input);
            command.Parameters.Add("pAutoSwitch", OracleDbType.Int32, 0, ParameterDirection.Input);
            command.Parameters.Add("pMapSwitchPrior", OracleDbType.Int32, 0, ParameterDirection.Input);
            command.Parameters.Add("pMinTroublePrior", OracleDbType.Int32, 0, ParameterDirection.Input);
            command.Parameters.Add("pMsgViewFlags", OracleDbType.Int32, msgViewFlags, ParameterDirection.Input);
            command.Parameters.Add("pExtMsgViewFlags", OracleDbType.Int32, extMsgViewFlags, ParameterDirection.Input);
            command.Parameters.Add("pExtMsgCloseTime", OracleDbType.Int32, extMsgCloseTime, ParameterDirection.Input);
            command.Parameters.Add("pToolPanels", OracleDbType.Int32, toolPanels, ParameterDirection.Input);
            command.Parameters.Add("pLboxMode", OracleDbType.Int32, 0, ParameterDirection.Input);
        }
    }
}
