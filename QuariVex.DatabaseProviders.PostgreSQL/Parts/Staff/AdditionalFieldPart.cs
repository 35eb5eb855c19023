/*
 * Updates the definitions of person fields in staff.personfname from additionalField elements of
 * the import data. One update command is built with typed parameters. For each element, the
 * parameter values are overwritten and the command is run, matching rows by fldstrid. No rows are
 * inserted or deleted here, so an element whose stringId has no row changes nothing, and any
 * failure is rethrown as an ImportException carrying the element and the reader's position.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Npgsql;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Staff
    {
    public class AdditionalFieldPart : IImportPart
        {
        private readonly IImportContext _importContext;

        public AdditionalFieldPart(IImportContext importContext)
            {
            _importContext = importContext;
            }

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
            {
            yield return ("ImportAdditionalFields", ImportAdditionalFieldsAsync);
            }

        private async Task ImportAdditionalFieldsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
            {
            progress.NotifyProgress("Импорт дополнительных полей");

            await Task.Run(() =>
                {
                    // The command and its parameters are created once and reused for every
                    // element; only their Value fields change per row.
                    using (var personFieldCommand = new NpgsqlCommand(
                        @"update staff.personfname
   set fldname     = :pName,
       fldtype     = :pType,
       usefield    = :pIsUsed,
       fldrequired = :pIsRequired,
       pos         = :pPos,
       itype       = :pIType
 where fldstrid = :pStrId",
                        (NpgsqlConnection) connection))
                        {
                        var pStrId = personFieldCommand.Parameters.Add("pStrId", NpgsqlTypes.NpgsqlDbType.Varchar);
                        var pName = personFieldCommand.Parameters.Add("pName", NpgsqlTypes.NpgsqlDbType.Varchar);
                        var pType = personFieldCommand.Parameters.Add("pType", NpgsqlTypes.NpgsqlDbType.Smallint);
                        var pIsUsed = personFieldCommand.Parameters.Add("pIsUsed", NpgsqlTypes.NpgsqlDbType.Smallint);
                        var pIsRequired = personFieldCommand.Parameters.Add("pIsRequired", NpgsqlTypes.NpgsqlDbType.Smallint);
                        var pPos = personFieldCommand.Parameters.Add("pPos", NpgsqlTypes.NpgsqlDbType.Smallint);
                        // Unlike the other parameters, this one gets its value once here and is
                        // never reassigned in the loop, so every updated row gets itype 1.
                        personFieldCommand.Parameters.AddWithValue("pIType", 1);

                        using (var xmlReader = _importContext.GetEntityReader(ExportEntityType.AdditionalField))
                            {
                            while (xmlReader.Read())
                                {
                                if (xmlReader.Name.Equals("additionalField"))
                                    {
                                    XElement xml = XElement.Load(xmlReader.ReadSubtree());

                                    try
                                        {
                                        pStrId.Value = XmlHelper.GetString(xml, "stringId");
                                        pName.Value = XmlHelper.GetString(xml, "name");
                                        string fieldType = XmlHelper.GetString(xml, "type");
                                        // A null or empty string is written as NULL rather than
                                        // skipped, so it clears the stored value; non-numeric text
                                        // makes int.Parse throw.
                                        pType.Value = string.IsNullOrEmpty(fieldType) ? DBNull.Value : (object)int.Parse(fieldType);
                                        string isUsed = XmlHelper.GetString(xml, "isUsed");
                                        // Any integer other than 1 collapses to 0: "1" gives 1,
                                        // while "0" or "2" give 0. The same rule applies to
                                        // isRequired below.
                                        pIsUsed.Value = string.IsNullOrEmpty(isUsed) ? DBNull.Value : (object)(int.Parse(isUsed) == 1 ? 1 : 0);
                                        string isRequired = XmlHelper.GetString(xml, "isRequired");
                                        pIsRequired.Value = string.IsNullOrEmpty(isRequired) ? DBNull.Value : (object)(int.Parse(isRequired) == 1 ? 1 : 0);
                                        string posNum = XmlHelper.GetString(xml, "pos");
                                        pPos.Value = string.IsNullOrEmpty(posNum) ? DBNull.Value : (object)int.Parse(posNum);

                                        // Runs with whatever values the parameters now hold; a
                                        // stringId with no matching row affects zero rows and
                                        // raises no error.
                                        personFieldCommand.ExecuteNonQuery();
                                        }
                                    catch (Exception e)
                                        {
                                        var lineInfo = (IXmlLineInfo) xmlReader;
                                        // The wrapper adds the entity type, the failing element,
                                        // and the line and position of its end tag.
                                        throw new ImportException(e, ExportEntityType.AdditionalField.ToString(), xml) {LineNumber =  lineInfo.LineNumber, LinePosition = lineInfo.LinePosition};
                                        }
                                    }
                                }
                            }
                        }
                }, token);
            }
        }
    }
