/*
 * Imports the privileges of operator profiles and then gives profiles created during a preparation
 * stage the same access rights as an existing profile. The first handler streams
 * "profilePrivileges" elements, overwrites hasInformLogin so that it is true only for profileId 7,
 * and inserts each element into operator.role_privileges through a field map from XML names to
 * columns. The second handler streams "operProfile" elements, each pairing a new profile id with
 * an existing one, and copies the existing profile's device permissions and script restrictions
 * onto the new id. The copy uses whatever rows the existing profile has at the moment it runs.
 * Both handlers run their synchronous database calls inside Task.Run and wrap each element's
 * failure in ImportException.
 */
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Operators
{
    public class OperatorProfilePrivilegesPart : IImportPart
    {
        #region Constructors

        public OperatorProfilePrivilegesPart(IImportContext importContext)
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
            // The privileges import is yielded before the permission copy, so a caller that keeps
            // this order inserts the role_privileges rows first.
            yield return ("SetOperatorsProfilesPrivileges", SetOperatorsProfilesPrivilegesAsync);
            yield return ("SetProfilesByPrivilegesPermissions", SetProfilesByPrivilegesPermissionsAsync);
        }

        //
        // Private
        //

        private async Task SetOperatorsProfilesPrivilegesAsync(System.Data.Common.DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт полномочий профилей операторов");

            await
                Task.Run(() =>
                {
                    using (var reader = _importContext.GetEntityReader(ExportEntityType.ProfilePriv))
                    {
                        while (reader.Read())
                        {
                            if (reader.Name.Equals("profilePrivileges"))
                            {
                                var privilegesElement = XElement.Load(reader.ReadSubtree());
                                try
                                {
                                    // SetAttributeValue replaces any hasInformLogin attribute that
                                    // came with the export. For example, profileId 7 is stored as
                                    // true, and profileId 3 is stored as false even if its export
                                    // said "true".
                                    privilegesElement.SetAttributeValue("hasInformLogin", XmlHelper.GetInt(privilegesElement, "profileId") == 7); // старые БД не содержат "hasInformLogin"

                                    // The insert maps profileId, priority and the seven login
                                    // flags through ProfilePrivilegesDbEntity, each with its
                                    // declared Npgsql type.
                                    ProfilePrivilegesDbEntity.Insert((NpgsqlConnection)connection, privilegesElement);
                                }
                                catch (Exception ex)
                                {
                                    // The reader's line and position at the time of failure go
                                    // into the exception, so the element can be found in the
                                    // export.
                                    IXmlLineInfo xmlInfo = reader;

                                    throw new ImportException(ex, ExportEntityType.ProfilePriv.ToString(), privilegesElement)
                                    {
                                        LineNumber = xmlInfo.LineNumber,
                                        LinePosition = xmlInfo.LinePosition
                                    };
                                }
                            }
                        }
                    }
                }, token);
        }

        /// <summary>
        /// Each Field pairs an XML name with a column and an Npgsql type. The first argument,
        /// "profilePrivileges", is the same element name that the import loop filters on.
        /// </summary>
        private readonly static PostgresDbEntity ProfilePrivilegesDbEntity =
            new PostgresDbEntity("profilePrivileges", "operator.role_privileges",
                new PostgresDbEntity.Field("profileId", "operator_role_id", NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("priority", "priority", NpgsqlDbType.Integer),

                new PostgresDbEntity.Field("hasWebLogin", "has_web_login", NpgsqlDbType.Boolean),
                new PostgresDbEntity.Field("hasLocalLogin", "has_local_login", NpgsqlDbType.Boolean),
                new PostgresDbEntity.Field("hasAtdProLogin", "has_atdpro_login", NpgsqlDbType.Boolean),
                new PostgresDbEntity.Field("hasBPersLogin", "has_bpers_login", NpgsqlDbType.Boolean),
                new PostgresDbEntity.Field("hasIksLogin", "has_iks_login", NpgsqlDbType.Boolean),
                new PostgresDbEntity.Field("hasReplB2Login", "has_replb2_login", NpgsqlDbType.Boolean),
                new PostgresDbEntity.Field("hasInformLogin", "has_inform_login", NpgsqlDbType.Boolean) // old databases wouldn't contain this
        );

        /// <summary>
        /// Each "operProfile" element gives a new profile id and an existing profile id, and the
        /// new profile receives copies of the existing one's device permission and restricted-role
        /// rows.
        /// </summary>
        private async Task SetProfilesByPrivilegesPermissionsAsync(System.Data.Common.DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Добавление прав доступа к устройствам и правил вывода камер по сценариям для профилей операторов, созданных во время подготовки полномочий для профилей операторов");

            await
                Task.Run(() =>
                {
                    using (var reader = _importContext.GetEntityReader(ExportEntityType.OperatorProfilesCreatedByPrepareTransaction))
                        while (reader.Read())
                            if (reader.Name.Equals("operProfile"))
                            {
                                var profileElement = XElement.Load(reader.ReadSubtree());
                                try
                                {
                                    // These streams use upper-case names, PROFILEID and
                                    // EXISTEDPROFILEID, unlike the camel-case names in the other
                                    // streams. Example: PROFILEID 12 with EXISTEDPROFILEID 4
                                    // copies every row of role 4 to role 12.
                                    int profileId = XmlHelper.GetInt(profileElement, "PROFILEID");
                                    int existedProfileId = XmlHelper.GetInt(profileElement, "EXISTEDPROFILEID");

                                    // The insert ... select copies on the server in one statement
                                    // and keeps device_id and action_code. If the existing profile
                                    // has no permissions, no rows are inserted and no error is
                                    // raised.
                                    const string SetDevicePermissionsSql = 
@"insert into operator.device_permissions
  (device_id, operator_role_id, action_code)
  select dp.device_id, :pNewProfileId, dp.action_code
    FROM operator.device_permissions dp
   WHERE dp.operator_role_id = :pExistedProfileId";
                                    // A new command is built for each element. The two statements
                                    // run one after the other, so if the second one throws, the
                                    // first has already executed before the exception is wrapped.
                                    using (var cmd = new NpgsqlCommand(SetDevicePermissionsSql, (NpgsqlConnection)connection))
                                    {
                                        cmd.Parameters.AddWithValue("pNewProfileId", NpgsqlDbType.Integer, profileId);
                                        cmd.Parameters.AddWithValue("pExistedProfileId", NpgsqlDbType.Integer, existedProfileId);
                                        cmd.ExecuteNonQuery();
                                    }

                                    // This copies the script restrictions in the same way, so the
                                    // new profile is restricted from exactly the script devices
                                    // the existing profile is restricted from. A profile with no
                                    // restrictions adds nothing.
                                    const string SetRestrictedRolesSql = 
@"insert into script.restricted_roles
  (script_device_id, operator_role_id)
  SELECT rr.script_device_id, :pNewProfileId
    FROM script.restricted_roles rr
   WHERE rr.operator_role_id = :pExistedProfileId";
                                    using (var cmd = new NpgsqlCommand(SetRestrictedRolesSql, (NpgsqlConnection)connection))
                                    {
                                        cmd.Parameters.AddWithValue("pNewProfileId", NpgsqlDbType.Integer, profileId);
                                        cmd.Parameters.AddWithValue("pExistedProfileId", NpgsqlDbType.Integer, existedProfileId);
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    IXmlLineInfo xmlInfo = reader;

                                    // The exception carries the operProfile element and the
                                    // reader's position, so a failed copy can be traced to its
                                    // PROFILEID pair.
                                    throw new ImportException(ex, ExportEntityType.OperatorProfilesCreatedByPrepareTransaction.ToString(), profileElement)
                                    {
                                        LineNumber = xmlInfo.LineNumber,
                                        LinePosition = xmlInfo.LinePosition
                                    };
                                }
                            }
                }, token);
        }

        private readonly IImportContext _importContext;

        #endregion
    }
}
