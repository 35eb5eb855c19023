/*
 * Reads exported operator privilege records and sets the priority of the matching rows in
 * operator.privileges. The part exposes one named operation. The caller runs its handler with an
 * open connection, which the handler casts to NpgsqlConnection. The handler reports progress, then
 * reads opPriv elements on a pool thread and runs one update per element. The first element that
 * fails stops the import with an ImportException carrying that element and the reader position.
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
    /// <summary>
    /// Import part that updates priorities of privileges already present in operator.privileges.
    /// </summary>
    public class OperatorPrivilegesPart : IImportPart
    {
        #region Constructors

        /// <summary>
        /// Only stores the context; the entity reader is requested when the operation runs.
        /// </summary>
        public OperatorPrivilegesPart(IImportContext importContext)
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
            yield return ("ImportOperatorsPrivileges", ImportOperatorsPrivilegesAsync);
        }

        //
        // Private
        //

        private async Task ImportOperatorsPrivilegesAsync(System.Data.Common.DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт полномочий операторов");

            // The updates run synchronously inside Task.Run, so the token is checked only before
            // the task starts, not between records.
            await
                Task.Run(() =>
                {
                    using (var reader = _importContext.GetEntityReader(ExportEntityType.OperPriv))
                    {
                        // Each opPriv element updates at most the one privilege keyed by groupId
                        // and code.
                        while (reader.Read())
                        {
                            if (reader.Name.Equals("opPriv"))
                            {
                                // ReadSubtree consumes the whole element, so the next Read
                                // continues after it.
                                var privilegeElement = XElement.Load(reader.ReadSubtree());
                                try
                                {
                                    // This is an update, not an insert: a privilege missing from
                                    // the table is skipped without error.
                                    const string SetPrivilegeSql = 
@"update operator.privileges
   set priority = :pPriority
 where privilege_group_id = :pGroupId
   and privilege_id = :pCode";
                                    // A new command is built for each element rather than reused
                                    // across records.
                                    using (var cmd = new NpgsqlCommand(SetPrivilegeSql, (NpgsqlConnection)connection))
                                    {
                                        // Parameter types are inferred from the int values, unlike
                                        // the explicit types elsewhere.
                                        cmd.Parameters.AddWithValue("pPriority", XmlHelper.GetInt(privilegeElement, "priority"));
                                        cmd.Parameters.AddWithValue("pGroupId", XmlHelper.GetInt(privilegeElement, "groupId"));
                                        cmd.Parameters.AddWithValue("pCode", XmlHelper.GetInt(privilegeElement, "code"));
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The position is taken after the subtree was read, so it
                                    // points just past the failing element rather than at its
                                    // start.
                                    IXmlLineInfo xmlInfo = reader;

                                    throw new ImportException(ex, ExportEntityType.OperPriv.ToString(), privilegeElement)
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

        private readonly IImportContext _importContext;

        #endregion
    }
}
