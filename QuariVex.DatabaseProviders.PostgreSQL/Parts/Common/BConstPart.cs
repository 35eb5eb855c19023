/*
 * Imports constants from the BConst export stream into common.bconsts, inserting each const
 * element's name, value and group or updating the existing row with the same name.
 * GetOperationsHandlers exposes this as the ImportBConsts operation. Its handler reports progress,
 * then reads the XML and writes rows one at a time on a pool thread. A failure while filling or
 * running the insert stops the import as an ImportException.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Npgsql;
using NpgsqlTypes;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Common
{
    public class BConstPart : IImportPart
    {
        private readonly IImportContext _importContext;

        public BConstPart(IImportContext importContext)
        {
            _importContext = importContext;
        }
        
        /// <summary>
        /// An iterator yielding one pair, the operation name and its handler; nothing runs until
        /// the caller invokes the delegate.
        /// </summary>
        public IEnumerable<(string, System.Func<DbConnection, IProgressObserver, CancellationToken, Task>)>
            GetOperationsHandlers()
        {
            yield return ("ImportBConsts", ImportBConstsAsync);
        }
        
        private async Task ImportBConstsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт констант");
            
            await Task.Run((() =>
            {
                // The on conflict (name) clause makes each insert an upsert, so a repeated name
                // overwrites value and constant_group; PostgreSQL only accepts this clause if name
                // has a unique index or constraint.
                using var cmd = new NpgsqlCommand(
                    @"insert into common.bconsts
  (name, value, constant_group)
values
  (:pName, :pValue, :pGroup) on conflict
  (name) do update set value = excluded.value, constant_group = excluded.constant_group", 
                    (Npgsql.NpgsqlConnection)
                    connection);

                // One command and three parameters serve every element; only their values change
                // per row.
                var nameParam = cmd.Parameters.Add("pName", NpgsqlDbType.Varchar);
                var valueParam = cmd.Parameters.Add("pValue", NpgsqlDbType.Varchar);
                var groupParam = cmd.Parameters.Add("pGroup", NpgsqlDbType.Varchar);
                
                using var reader = _importContext.GetEntityReader(ExportEntityType.BConst);
                while (reader.Read())
                    if (reader.Name.Equals("const"))
                    {
                        // Loaded before the try, so an XML error inside the element is not wrapped
                        // in ImportException.
                        var entityElement = XElement.Load(reader.ReadSubtree());
                        try
                        {
                            nameParam.Value = XmlHelper.GetString(entityElement, "name");
                            valueParam.Value = XmlHelper.GetString(entityElement, "value");
                            groupParam.Value = XmlHelper.GetString(entityElement, "group");

                            cmd.ExecuteNonQuery();
                            
                        }
                        catch (System.Exception ex)
                        {
                            // The reader has already consumed the element, so this position lies
                            // near its end rather than its opening tag.
                            IXmlLineInfo lineInfo = reader;
                            throw new ImportException(ex, ExportEntityType.BConst.ToString(), entityElement)
                            {
                                LineNumber = lineInfo.LineNumber,
                                LinePosition = lineInfo.LinePosition
                            };
                        }
                    }
            }), token);
        }
    }
}
