/*
 * Imports operator accounts from an exported XML stream into the PostgreSQL operator.operators
 * table and makes sure an administrator account with operator_id 1 exists afterwards.
 * GetOperationsHandlers yields two named steps, the clear first and then the import. The import
 * inserts each "oper" element through the OperatorEntity field map and remembers the text of a
 * "newAdminOperatorName" element. If an imported operator has id 1 and level 99, that operator
 * gets the administrator role row in staff.ut_user_roles. Otherwise, once the stream ends, a
 * fallback operator with id 1 is inserted under the remembered login and gets the same role row.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Operators
{
    public class OperatorPart : IImportPart
    {
        #region Constructors

        public OperatorPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        #endregion

        #region Members

        //
        // Public
        //

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            // The clear is yielded before the import, so a caller that runs the handlers in this
            // order removes old rows before the new ones are inserted.
            yield return ("ClearOperators", ClearOperatorsAsync);
            yield return ("ImportOperators", ImportOperatorsAsync);
        }

        //
        // Private
        //

        private static readonly PostgresDbEntity OperatorEntity =
            new PostgresDbEntity("oper", "operator.operators",
                new PostgresDbEntity.Field("id", "operator_id", NpgsqlTypes.NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("profileId", "operator_role_id", NpgsqlTypes.NpgsqlDbType.Integer),
                new PostgresDbEntity.Field("name", NpgsqlTypes.NpgsqlDbType.Varchar),
                new PostgresDbEntity.Field("password", NpgsqlTypes.NpgsqlDbType.Varchar)
        );

        private static async Task ClearOperatorsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Удаление ранее добавленных операторов");

            // Rows with operator_id 0 or below survive the clear, while id 1 is removed, which
            // leaves room for the fallback administrator inserted at the end of the import.
            using (var cmd = new NpgsqlCommand("delete from operator.operators where operator_id > 0", (NpgsqlConnection)connection))
                await cmd.ExecuteNonQueryAsync(token);
        }

        private async Task ImportOperatorsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт операторов");

            await
                Task.Run(() =>
                {
                    // Both locals are filled while the stream is read and are only checked after
                    // the loop, where they decide whether the fallback administrator is created.
                    string adminOperatorLogin = string.Empty;
                    bool isAdministratorAdded = false;

                    using (var reader = _importContext.GetEntityReader(ExportEntityType.Operators))
                    {
                        while (reader.Read())
                        {
                            if (reader.Name.Equals("oper") || reader.Name.Equals("newAdminOperatorName"))
                            {
                                // ReadSubtree together with XElement.Load turns the current
                                // element into a complete in-memory tree, so the insert and the id
                                // and level checks can read any of its values.
                                var operatorElement = XElement.Load(reader.ReadSubtree());
                                try
                                {
                                    // reader.Name is read after ReadSubtree has advanced the reader,
                                    // so it names the next node rather than the loaded element;
                                    // operatorElement.Name.LocalName is the loaded element's name.
                                    switch (reader.Name)
                                    {
                                        case "oper":
                                            OperatorEntity.Insert((NpgsqlConnection)connection, operatorElement);

                                            // Example: an element with id 1 and level 99 is taken
                                            // as the system administrator, so it gets the role row
                                            // and the fallback account is skipped. An element with
                                            // id 1 and level 50 only gets the plain insert.
                                            if (XmlHelper.GetInt(operatorElement, "id") == DefaultAdminOperId && XmlHelper.GetInt(operatorElement, "level") == 99) // новый администратор системы
                                            {
                                                using (var adminRoleCmd = new NpgsqlCommand(SetAtdProAdminRoleSql, (NpgsqlConnection)connection))
                                                    adminRoleCmd.ExecuteNonQuery();

                                                isAdministratorAdded = true;
                                            }
                                            break;
                                        case "newAdminOperatorName":
                                            adminOperatorLogin = operatorElement.Value;
                                            break;

                                        default:
                                            break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any failure, whether from reading values or from the
                                    // database, is wrapped with the entity name, the element and
                                    // the reader's current line and position, so the record can be
                                    // found in the export file.
                                    IXmlLineInfo xmlInfo = reader;

                                    throw new ImportException(ex, ExportEntityType.Operators.ToString(), operatorElement)
                                    {
                                        LineNumber = xmlInfo.LineNumber,
                                        LinePosition = xmlInfo.LinePosition
                                    };
                                }
                            }
                        }
                    }

                    // Returning here stops a second operator_id 1 row from being inserted when the
                    // export already supplied the administrator.
                    if (isAdministratorAdded)
                        return;

                    // The fallback account has id 1, role 7, password 'q' and can_confirm_request
                    // set to true. Its login comes from newAdminOperatorName, and if that element
                    // never appeared the login stays the string.Empty it started as.
                    const string SetSystemOperatorSql = 
@"insert into operator.operators
  (operator_id, operator_role_id, name, password, can_confirm_request)
values
  (1, 7, :pOperatorName, 'q', true)";
                    using (var cmd = new NpgsqlCommand(SetSystemOperatorSql, (NpgsqlConnection)connection))
                    {
                        cmd.Parameters.AddWithValue("pOperatorName", NpgsqlTypes.NpgsqlDbType.Varchar, adminOperatorLogin);
                        cmd.ExecuteNonQuery();
                    }

                    // The progress message is the only place the fixed password is reported to the
                    // user, together with the instruction to change it.
                    progress.NotifyProgress($"Добавлен новый оператор с привилегиями администратора: логин: {adminOperatorLogin}, пароль: q. Необходимо изменить его пароль.");
                    // This is the same role grant as in the imported-administrator branch, so both
                    // paths end with operno 1 linked to ut_role_id 1.
                    using (var cmd = new NpgsqlCommand(SetAtdProAdminRoleSql, (NpgsqlConnection)connection))
                        cmd.ExecuteNonQuery();
                }, token);
        }

        const int DefaultAdminOperId = 1;

        /// <summary>
        /// The hard-coded operno 1 matches DefaultAdminOperId and the operator_id of the fallback
        /// insert, which is what ties the role row to that account.
        /// </summary>
        const string SetAtdProAdminRoleSql = 
@"insert into staff.ut_user_roles(ut_role_id, operno) values (1, 1)";

        private readonly IImportContext _importContext;

        #endregion
    }
}
