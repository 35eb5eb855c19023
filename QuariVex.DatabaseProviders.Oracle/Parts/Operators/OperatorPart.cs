/*
 * Rebuilds the OPERS table from the exported operators file in two ordered steps: ClearOperators
 * deletes earlier rows, then ImportOperators streams the file, inserting each oper element and
 * remembering the newAdminOperatorName value. A flag set while streaming decides whether a default
 * administrator row is inserted after the loop. On either path operator 1 then receives the ATDPRO
 * administrator role through SetAtdProAdminRole. A failure on any element is rethrown as an
 * ImportException carrying that element and the reader's line position.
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
    /// <summary>
    /// Clears operators and loads them from the prepared export into OPERS, adding a default
    /// administrator (operator 1, profile 7, password "q") when the export brought none.
    /// </summary>
    public class OperatorPart : IImportPart
    {
        /// <summary>
        /// Profile 7 is the same fixed id that OperatorProfilePart adds as the administrators
        /// profile when it is missing, so the default administrator points at that profile.
        /// </summary>
        private const int DefaultAdminOperNo = 1;
        private const int DefaultAdminProfileId = 7;
        private const string DefaultAdminPassword = "q";

        /// <summary>Role 1 is the ATDPRO administrator role.</summary>
        private const int AtdProAdminRoleId = 1;

        private readonly IImportContext _importContext;

        public OperatorPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        /// <summary>
        /// Clearing is yielded before importing, so the file's operator numbers go into a table
        /// emptied of its earlier positive-numbered rows.
        /// </summary>
        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("ClearOperators", ClearOperatorsAsync);
            yield return ("ImportOperators", ImportOperatorsAsync);
        }

        /// <summary>
        /// Maps the oper values id, profileId, name and password onto OPERS columns; level is not
        /// among them and is read only for the administrator check below.
        /// </summary>
        private static readonly OracleDbEntity OperatorEntity = new OracleDbEntity("oper", "OPERS",
            new OracleDbEntity.Field("id", "OPERNO", OracleDbType.Int32),
            new OracleDbEntity.Field("profileId", "PROFILEID", OracleDbType.Int32),
            new OracleDbEntity.Field("name", "NAME", OracleDbType.Varchar2),
            new OracleDbEntity.Field("password", "PASSWORD", OracleDbType.Varchar2));

        private static async Task ClearOperatorsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Удаление ранее добавленных операторов");

            await Task.Run(() =>
            {
                // Operators numbered 0 or below are kept.
                using (var command = new OracleCommand("DELETE FROM OPERS WHERE OPERNO > :pOperNo", (OracleConnection)connection) { BindByName = true })
                {
                    // With the bound value 0, every operator numbered 1 or higher is removed,
                    // including any earlier operator 1.
                    command.Parameters.Add("pOperNo", OracleDbType.Int32, 0, ParameterDirection.Input);
                    command.ExecuteNonQuery();
                }
            }, token);
        }

        private async Task ImportOperatorsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт операторов");

            await Task.Run(() =>
            {
                var oracleConnection = (OracleConnection)connection;
                // Stays empty when the file has no newAdminOperatorName element.
                var adminOperatorLogin = string.Empty;
                // Set only when the file carries operator 1 at level 99; after the loop it decides
                // whether a default administrator is inserted.
                var isAdministratorAdded = false;

                using (var xmlReader = _importContext.GetEntityReader(ExportEntityType.Operators))
                {
                    while (xmlReader.Read())
                    {
                        // xmlReader.Name is the qualified name, so only unprefixed oper and
                        // newAdminOperatorName elements are handled and every other node is read
                        // past.
                        if (!xmlReader.Name.Equals("oper") && !xmlReader.Name.Equals("newAdminOperatorName"))
                        {
                            continue;
                        }

                        var el = XElement.Load(xmlReader.ReadSubtree());
                        try
                        {
                            if (el.Name.LocalName == "newAdminOperatorName")
                            {
                                // When the element appears more than once, the last value wins.
                                adminOperatorLogin = el.Value;
                                // The continue inside the try leaves this element without an
                                // insert.
                                continue;
                            }

                            OperatorEntity.Insert(oracleConnection, el);

                            // Operator 1 at level 99 is the system administrator brought by the
                            // export, so no default one is added.
                            if (XmlHelper.GetInt(el, "id") == DefaultAdminOperNo && XmlHelper.GetInt(el, "level") == 99)
                            {
                                SetAtdProAdminRole(oracleConnection);
                                isAdministratorAdded = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // The position is read from the outer reader after the element was
                            // loaded into el.
                            var lineInfo = (IXmlLineInfo)xmlReader;
                            throw new ImportException(ex, ExportEntityType.Operators.ToString(), el) { LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition };
                        }
                    }
                }

                // Returning here also skips the progress message about a new operator.
                if (isAdministratorAdded)
                {
                    return;
                }

                using (var command = new OracleCommand(
                    "INSERT INTO OPERS" +
                    "  (OPERNO, PROFILEID, NAME, PASSWORD, CANCONFIRMREQUESTS)" +
                    "  VALUES (:pOperNo, :pProfileId, :pName, :pPassword, :pCanConfirmRequests)",
                    oracleConnection) { BindByName = true })
                {
                    // Besides the fixed number, profile and password, the row takes the login read
                    // from newAdminOperatorName and CANCONFIRMREQUESTS 1, a column the entity
                    // mapping never fills.
                    command.Parameters.Add("pOperNo", OracleDbType.Int32, DefaultAdminOperNo, ParameterDirection.Input);
                    command.Parameters.Add("pProfileId", OracleDbType.Int32, DefaultAdminProfileId, ParameterDirection.Input);
                    command.Parameters.Add("pName", OracleDbType.Varchar2, adminOperatorLogin, ParameterDirection.Input);
                    command.Parameters.Add("pPassword", OracleDbType.Varchar2, DefaultAdminPassword, ParameterDirection.Input);
                    command.Parameters.Add("pCanConfirmRequests", OracleDbType.Int32, 1, ParameterDirection.Input);
                    command.ExecuteNonQuery();
                }

                // The message shows the login and the default password so the new administrator
                // can sign in and change it; it is sent only after the insert has run without
                // throwing.
                progress.NotifyProgress($"Добавлен новый оператор с привилегиями администратора: логин: {adminOperatorLogin}, пароль: {DefaultAdminPassword}. Необходимо изменить его пароль.");
                // The role is granted only after the operator row exists.
                SetAtdProAdminRole(oracleConnection);
            }, token);
        }

        /// <summary>Gives operator 1 the ATDPRO administrator role.</summary>
        private static void SetAtdProAdminRole(OracleConnection connection)
        {
            using (var command = new OracleCommand(
                "INSERT INTO UT_USER_ROLES (UT_ROLE_ID, OPERNO) VALUES (:pUtRoleId, :pOperNo)",
                connection) { BindByName = true })
            {
                command.Parameters.Add("pUtRoleId", OracleDbType.Int32, AtdProAdminRoleId, ParameterDirection.Input);
                // The operator number is always DefaultAdminOperNo, so every call grants the role
                // to operator 1, whichever path made the call.
                command.Parameters.Add("pOperNo", OracleDbType.Int32, DefaultAdminOperNo, ParameterDirection.Input);
                command.ExecuteNonQuery();
            }
        }
    }
}
