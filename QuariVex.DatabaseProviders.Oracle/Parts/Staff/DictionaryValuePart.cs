/*
 * Loads dictionary values into DICTVALS and pass-set defaults into PASS_SET_DEF through two
 * separate handlers. ImportDictionaryValues deletes every DICTVALS row with a positive DICTVALID,
 * inserts the DictionaryValue entries through DictValEntity, and then writes the
 * PassSetDefaultValue links. ImportSystemDictionaryValues adds SpecialDictionaryValue entries with
 * its own INSERT, which also fills ISYSTEM, and deletes nothing. That delete removes positive-id
 * rows whatever import wrote them, so system values with positive ids are kept only if their
 * import runs after ImportDictionaryValues.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Oracle.ManagedDataAccess.Client;

using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Staff
{
    /// <inheritdoc />
    /// <summary>
    /// Хранит методы импорта частей словарей
    /// </summary>
    public class DictionaryValuePart : IImportPart
    {
        public DictionaryValuePart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        private readonly IImportContext _importContext;

        /// <summary>
        /// Maps a dictVal element's values to DICTVALS columns. ISYSTEM is not in the list, so rows
        /// inserted through this entity do not set it.
        /// </summary>
        private static readonly OracleDbEntity DictValEntity = new OracleDbEntity(
            "dictVal", "DICTVALS",
            new OracleDbEntity.Field("id", "DICTVALID", OracleDbType.Int32),
            new OracleDbEntity.Field("attributeId", "ATTRIBUTEID", OracleDbType.Int32),
            new OracleDbEntity.Field("value", "ATTRIBUTEVAL", OracleDbType.Varchar2),
            new OracleDbEntity.Field("upValue", "UP_ATTRIBUTEVAL", OracleDbType.Varchar2)
        );

        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            yield return ("ImportDictionaryValues", ImportDictionaryValuesAsync);
            yield return ("ImportSystemDictionaryValues", ImportSystemDictionaryValuesAsync);
        }

        private async Task ImportSystemDictionaryValuesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт системных словарных значений");

            // The progress message is sent before the work is queued. The token only stops the
            // delegate from starting and is not checked inside the loop.
            await Task.Run(() =>
            {
                using (var reader = _importContext.GetEntityReader(ExportEntityType.SpecialDictionaryValue))
                {
                    while (reader.Read())
                    {
                        if (reader.Name.Equals("dictVal"))
                        {
                            var dictVal = System.Xml.Linq.XElement.Load(reader.ReadSubtree());

                            try
                            {
                                // A new command is built for each element and disposed after its
                                // single execution. BindByName makes the :p placeholders bind by
                                // their names instead of by the order in which the parameters are
                                // added.
                                var command = new OracleCommand(@"INSERT INTO DICTVALS
  (DICTVALID, ATTRIBUTEID, ATTRIBUTEVAL, UP_ATTRIBUTEVAL, ISYSTEM)
VALUES
  (:pId, :pAttributeId, :pValue, :pUpValue, :pIsSystem)", (OracleConnection) connection)
                                {
                                    BindByName = true
                                };

                                using (command)
                                {
                                    command.Parameters.Add("pId", OracleDbType.Int32, XmlHelper.GetInt(dictVal, "id"), ParameterDirection.Input);
                                    command.Parameters.Add("pAttributeId", OracleDbType.Int32, XmlHelper.GetInt(dictVal, "attributeId"), ParameterDirection.Input);
                                    command.Parameters.Add("pValue", OracleDbType.Varchar2, XmlHelper.GetString(dictVal, "value"), ParameterDirection.Input);
                                    command.Parameters.Add("pUpValue", OracleDbType.Varchar2, XmlHelper.GetString(dictVal, "upValue"), ParameterDirection.Input);
                                    // ISYSTEM gets 1 or 0 when XmlHelper.TryGetBool reports a
                                    // value for isSystem, and NULL otherwise. The object cast
                                    // gives both branches of the conditional a common type with
                                    // DBNull.Value.
                                    command.Parameters.Add("pIsSystem", OracleDbType.Int32, XmlHelper.TryGetBool(dictVal, "isSystem", out bool isSys)
                                        ? (object) (isSys ? 1 : 0)
                                        : DBNull.Value, ParameterDirection.Input);

                                    command.ExecuteNonQuery();
                                }
                            }
                            catch (Exception e)
                            {
                                // The line and position come from the outer reader after the
                                // element has been consumed, not from the dictVal start tag.
                                var info = (IXmlLineInfo) reader;
                                throw new ImportException(e, ExportEntityType.SpecialDictionaryValue.ToString(), dictVal)
                                {
                                    LineNumber = info.LineNumber,
                                    LinePosition = info.LinePosition
                                };
                            }
                        }
                    }
                }
            }, token);
        }

        private Task ImportDictionaryValuesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            return Task.Run(() =>
            {
                progress.NotifyProgress("Удаление значений по умолчанию");

                // Deletes every DICTVALS row with a positive id, including rows written by other
                // imports into this table. Rows with zero or negative ids are kept.
                using (var command = new OracleCommand("DELETE FROM DICTVALS WHERE DICTVALID > 0", (OracleConnection) connection))
                {
                    command.ExecuteNonQuery();
                }

                progress.NotifyProgress("Импорт словарных значений");

                using (var reader = _importContext.GetEntityReader(ExportEntityType.DictionaryValue))
                {
                    while (reader.Read())
                    {
                        if (reader.Name.Equals("dictVal"))
                        {
                            var dictVal = System.Xml.Linq.XElement.Load(reader.ReadSubtree());

                            try
                            {
                                // Rows inserted here go through DictValEntity, so ISYSTEM is left
                                // unset for them.
                                DictValEntity.Insert((OracleConnection) connection, dictVal);
                            }
                            catch (Exception e)
                            {
                                var info = (IXmlLineInfo) reader;
                                throw new ImportException(e, ExportEntityType.DictionaryValue.ToString(), dictVal) {LineNumber = info.LineNumber, LinePosition = info.LinePosition};
                            }
                        }
                    }
                }

                // This pass runs after the dictionary values are loaded, because each row it
                // writes refers by DICTVALID to an id from the previous pass. PASS_SET_DEF is not
                // cleared first, so its existing rows stay.
                progress.NotifyProgress("Импорт значений по умолчанию для наборов пропусков");

                using (var reader = _importContext.GetEntityReader(ExportEntityType.PassSetDefaultValue))
                {
                    while (reader.Read())
                    {
                        if (reader.Name.Equals("dictVal"))
                        {
                            var defVal = System.Xml.Linq.XElement.Load(reader.ReadSubtree());

                            try
                            {
                                // Each pass-set default arrives as a dictVal element. Its
                                // passSetId fills SETID and its id fills DICTVALID, while
                                // IS_DICTVAL is fixed at 1 in the SQL itself.
                                var command = new OracleCommand(@"INSERT INTO PASS_SET_DEF
  (SETID, DICTVALID, IS_DICTVAL)
VALUES
  (:pSetId, :pDictValId, 1)", (OracleConnection) connection)
                                {
                                    BindByName = true
                                };

                                using (command)
                                {
                                    command.Parameters.Add("pSetId", OracleDbType.Int32, XmlHelper.GetInt(defVal, "passSetId"), ParameterDirection.Input);
                                    command.Parameters.Add("pDictValId", OracleDbType.Int32, XmlHelper.GetInt(defVal, "id"), ParameterDirection.Input);
                                    command.ExecuteNonQuery();
                                }
                            }
                            catch (Exception e)
                            {
                                var info = (IXmlLineInfo) reader;
                                // The error is tagged with PassSetDefaultValue, which keeps
                                // failures here apart from the DictionaryValue pass even though
                                // both read dictVal elements.
                                throw new ImportException(e, ExportEntityType.PassSetDefaultValue.ToString(), defVal) {LineNumber = info.LineNumber, LinePosition = info.LinePosition};
                            }
                        }
                    }
                }
            }, token);
        }
    }
}
