/*
 * Streams the OperPriv export and, for each opPriv element, sets PRIVLEVEL on the OPERPRIV rows
 * matching its groupId and code. The part exposes a single operation. An element that fails is
 * rethrown as an ImportException with the reader's line position, which stops the rest of the
 * file.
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
    /// Updates the priorities of the operator privileges already present in OPERPRIV.
    /// </summary>
    public class OperatorPrivilegesPart : IImportPart
    {
        private readonly IImportContext _importContext;

        public OperatorPrivilegesPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("ImportOperatorsPrivileges", ImportOperatorsPrivilegesAsync);
        }

        private async Task ImportOperatorsPrivilegesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт полномочий операторов");

            await Task.Run(() =>
            {
                using (var xmlReader = _importContext.GetEntityReader(ExportEntityType.OperPriv))
                {
                    while (xmlReader.Read())
                    {
                        // Only opPriv elements are handled; every other node is read past without
                        // effect.
                        if (!xmlReader.Name.Equals("opPriv"))
                        {
                            continue;
                        }

                        // Loading the subtree moves the reader through the whole element, so the
                        // loop resumes after it.
                        var el = XElement.Load(xmlReader.ReadSubtree());
                        try
                        {
                            // An update, not an insert: a privilege missing from the table is
                            // skipped without error.
                            using (var command = new OracleCommand(
                                "UPDATE OPERPRIV" +
                                "   SET PRIVLEVEL = :pPriority" +
                                " WHERE GROUPID = :pGroupId" +
                                "   AND CODE = :pCode",
                                (OracleConnection)connection) { BindByName = true })
                            {
                                // The values come from the element's priority, groupId and code
                                // attributes. For example, groupId 3, code 12 and priority 5 set
                                // PRIVLEVEL to 5 on every OPERPRIV row with GROUPID 3 and CODE 12;
                                // if several rows match, all of them change.
                                command.Parameters.Add("pPriority", OracleDbType.Int32, XmlHelper.GetInt(el, "priority"), ParameterDirection.Input);
                                command.Parameters.Add("pGroupId", OracleDbType.Int32, XmlHelper.GetInt(el, "groupId"), ParameterDirection.Input);
                                command.Parameters.Add("pCode", OracleDbType.Int32, XmlHelper.GetInt(el, "code"), ParameterDirection.Input);
                                command.ExecuteNonQuery();
                            }
                        }
                        catch (Exception ex)
                        {
                            // The cast lets the exception point at the failing element's place in
                            // the export file.
                            var lineInfo = (IXmlLineInfo)xmlReader;
                            throw new ImportException(ex, ExportEntityType.OperPriv.ToString(), el) { LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition };
                        }
                    }
                }
            }, token);
        }
    }
}
