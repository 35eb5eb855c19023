/*
 * Imports operator profile privileges from the exported XML into Oracle through two operations
 * exposed by GetOperationsHandlers. The first streams profilePrivileges elements, adds a derived
 * hasInformLogin flag and inserts each into PROFILE_PERMISSIONS through the static column map at
 * the end of the class. The second streams operProfile elements and copies the device permissions
 * and script camera restrictions of an existing profile onto a new profile id. Both run a
 * synchronous reader loop inside Task.Run on the caller's connection, and both wrap insert
 * failures in an ImportException that carries the element and the reader position.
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

namespace QuariVex.DatabaseProviders.Oracle.Parts.Operators
{
    public class OperatorProfilePrivilegesPart : IImportPart
    {
        public OperatorProfilePrivilegesPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        private readonly IImportContext _importContext;

        /// <summary>
        /// Yields the two operations as name and handler pairs in the order shown, and each handler
        /// takes the open connection, a progress observer and a cancellation token.
        /// </summary>
        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("SetOperatorsProfilesPrivileges", SetOperatorsProfilesPrivilegesAsync);
            yield return ("SetProfilesByPrivilegesPermissions", SetProfilesByPrivilegesPermissionsAsync);
        }

        private async Task SetOperatorsProfilesPrivilegesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт полномочий профилей операторов");

            await Task.Run((() =>
            {
                using (var xmlReader = _importContext.GetEntityReader(ExportEntityType.profilePrivileges))
                {
                    while (xmlReader.Read())
                    {
                        if (xmlReader.Name.Equals("profilePrivileges"))
                        {
                            // The element is loaded before the try block, so an XML read error
                            // here propagates unwrapped instead of as an ImportException.
                            var el = XElement.Load(xmlReader.ReadSubtree());
                            try
                            {
                                // hasInformLogin is overwritten for every element: it is true only
                                // when profileId is 7 and false otherwise. SetAttributeValue
                                // stores a bool as "true" or "false", which the field converter's
                                // bool.Parse accepts and maps to 1 or 0.
                                el.SetAttributeValue("hasInformLogin", XmlHelper.GetInt(el, "profileId") == 7);
                                ProfilePrivilegesDbEntity.Insert((OracleConnection)connection, el);
                            }
                            catch (Exception ex)
                            {
                                // The reader's current line and column are recorded in the
                                // exception so that the failing element can be located in the
                                // source file.
                                var lineInfo = (IXmlLineInfo)xmlReader;
                                throw new ImportException(ex, ExportEntityType.profilePrivileges.ToString(), el) { LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition };
                            }
                        }
                    }
                }
            }), token);
        }

        private async Task SetProfilesByPrivilegesPermissionsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Добавление прав доступа к устройствам и правил вывода камер по сценариям для профилей операторов, созданных во время подготовки полномочий для профилей операторов");

            await Task.Run((() =>
            {
                using (var xmlReader = _importContext.GetEntityReader(ExportEntityType.operProfile))
                {
                    while (xmlReader.Read())
                    {
                        if (xmlReader.Name.Equals("operProfile"))
                        {
                            var el = XElement.Load(xmlReader.ReadSubtree());
                            try
                            {
                                // The attribute names here are upper case, unlike the camelCase
                                // names read for profilePrivileges.
                                var profileId = XmlHelper.GetInt(el, "PROFILEID");
                                var existedProfileId = XmlHelper.GetInt(el, "EXISTEDPROFILEID");
                                // Copies every SUBDEVID_PERMISSIONS row of the existing profile
                                // under the new id and keeps SDN and ACTIONCODE. For example,
                                // existing profile 3 with rows (100, 1) and (101, 2) and new id 12
                                // gives the new rows (100, 12, 1) and (101, 12, 2). An existing
                                // profile with no rows inserts nothing and raises no error.
                                using (var insertDevicePermissionsCmd =
                                    new OracleCommand("INSERT INTO SUBDEVID_PERMISSIONS" +
                                                      "  (SDN, PROFILEID, ACTIONCODE)" +
                                                      "  SELECT sp.SDN, :pNewProfileId, sp.ACTIONCODE" +
                                                      "    FROM SUBDEVID_PERMISSIONS sp" +
                                                      "   WHERE sp.PROFILEID = :pExistedProfileId",
                                        (OracleConnection)connection)
                                    { BindByName = true })
                                {
                                    // BindByName makes Oracle match these parameters by name, so
                                    // their Add order does not have to follow their order in the
                                    // SQL.
                                    insertDevicePermissionsCmd.Parameters.Add("pNewProfileId", OracleDbType.Int32, profileId, ParameterDirection.Input);
                                    insertDevicePermissionsCmd.Parameters.Add("pExistedProfileId", OracleDbType.Int32, existedProfileId, ParameterDirection.Input);

                                    insertDevicePermissionsCmd.ExecuteNonQuery();
                                }

                                // Makes the same copy for SCRESTRICTPROFILES, so each SCNO
                                // restricted for the existing profile is also restricted for the
                                // new one. If this insert fails, this method does not undo the
                                // device rows inserted just before it.
                                using (var insertScriptCameraPermissionsCmd =
                                    new OracleCommand("INSERT INTO SCRESTRICTPROFILES" +
                                                      "  (SCNO, PROFILEID)" +
                                                      "  SELECT sc.SCNO, :pNewProfileId" +
                                                      "    FROM SCRESTRICTPROFILES sc" +
                                                      "   WHERE sc.PROFILEID = :pExistedProfileId",
                                        (OracleConnection)connection)
                                    { BindByName = true })
                                {
                                    insertScriptCameraPermissionsCmd.Parameters.Add("pNewProfileId", OracleDbType.Int32, profileId, ParameterDirection.Input);
                                    insertScriptCameraPermissionsCmd.Parameters.Add("pExistedProfileId", OracleDbType.Int32, existedProfileId, ParameterDirection.Input);

                                    insertScriptCameraPermissionsCmd.ExecuteNonQuery();
                                }
                            }
                            catch (Exception ex)
                            {
                                var lineInfo = (IXmlLineInfo)xmlReader;
                                throw new ImportException(ex, ExportEntityType.operProfile.ToString(), el) { LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition };
                            }
                        }
                    }
                }
            }), token);
        }

        /// <summary>
        /// Maps the XML attributes of a profilePrivileges element to PROFILE_PERMISSIONS columns.
        /// The login flags are parsed with bool.Parse and stored as 1 or 0, so "True" becomes 1. A
        /// value such as "yes" throws FormatException, which the insert loop wraps in an
        /// ImportException.
        /// </summary>
        private static readonly OracleDbEntity ProfilePrivilegesDbEntity = new OracleDbEntity("profilePrivileges", "PROFILE_PERMISSIONS",
            new OracleDbEntity.Field("profileId", "PROFILEID", OracleDbType.Int32),
            new OracleDbEntity.Field("priority", "PRIVLEVEL", OracleDbType.Int32),
            new OracleDbEntity.Field("hasWebLogin", "HAS_WEB_LOGIN", OracleDbType.Int32, s => bool.Parse(s) ? 1 : 0),
            new OracleDbEntity.Field("hasLocalLogin", "HAS_LOCAL_LOGIN", OracleDbType.Int32, s => bool.Parse(s) ? 1 : 0),
            new OracleDbEntity.Field("hasAtdProLogin", "HAS_ATDPRO_LOGIN", OracleDbType.Int32, s => bool.Parse(s) ? 1 : 0),
            new OracleDbEntity.Field("hasBPersLogin", "HAS_BPERS_LOGIN", OracleDbType.Int32, s => bool.Parse(s) ? 1 : 0),
            new OracleDbEntity.Field("hasIksLogin", "HAS_IKS_LOGIN", OracleDbType.Int32, s => bool.Parse(s) ? 1 : 0),
            new OracleDbEntity.Field("hasReplB2Login", "HAS_REPLB2_LOGIN", OracleDbType.Int32, s => bool.Parse(s) ? 1 : 0),
            new OracleDbEntity.Field("hasInformLogin", "HAS_INFORM_LOGIN", OracleDbType.Int32, s => bool.Parse(s) ? 1 : 0));

    }
}
