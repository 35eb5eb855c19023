/*
 * Imports access levels into staff.acclname and then numbers the levels that are in use.
 * ImportAccessLevelsAsync empties the table and streams accessLevel elements from the import
 * context's reader. It inserts each element through a static column mapping and wraps any failure
 * with the element and its position in the XML. UpdateAccessLevelAlNoAsync runs an anonymous
 * PL/pgSQL block that renumbers alno from the rows in staff.pass, so its result depends on what
 * that table holds when it runs.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Npgsql;
using NpgsqlTypes;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Staff
    {
    public class AccessLevelPart : IImportPart
        {
        private readonly IImportContext _importContext;

        public AccessLevelPart(IImportContext importContext)
            {
            _importContext = importContext;
            }

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
            {
            yield return ("ImportAccessLevels", ImportAccessLevelsAsync);
            yield return ("UpdateAccessLevelAlNo", UpdateAccessLevelAlNoAsync);
            }

        /// <summary>
        /// Maps accessLevel elements to staff.acclname columns. The two flags go through
        /// bool.Parse, so "true" gives 1 and "false" gives 0, while text such as "1" throws and
        /// surfaces as an ImportException.
        /// </summary>
        private static readonly PostgresDbEntity AccessLevelEntity = new PostgresDbEntity(
            "accessLevel",
            "staff.acclname",
            new PostgresDbEntity.Field("id", "accesslevel", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("name", "accesslevelname", NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("isDefault", "isdefault", NpgsqlDbType.Smallint, s => bool.Parse(s) ? 1 : 0),
            new PostgresDbEntity.Field("isSimplified", "issimplified", NpgsqlDbType.Smallint, s => bool.Parse(s) ? 1 : 0));

        private async Task ImportAccessLevelsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
            {
            progress.NotifyProgress("Удаление ранее добавленных уровней доступа");
            // Removes every row without a filter, so any level already in the table is lost,
            // including levels added by other operations.
            using (var clearCommand = new NpgsqlCommand("delete from staff.acclname", (NpgsqlConnection)connection))
                {
                await clearCommand.ExecuteNonQueryAsync(token);
                }

            progress.NotifyProgress("Импорт уровней доступа");

            await Task.Run(() =>
                {
                    using (var xmlReader = _importContext.GetEntityReader(ExportEntityType.AccessLevel))
                        {
                        while (xmlReader.Read())
                            {
                            if (xmlReader.Name.Equals("accessLevel"))
                                {
                                // Loading through ReadSubtree consumes the whole element and
                                // leaves the outer reader on its end tag, so the next Read moves
                                // past it.
                                XElement element = XElement.Load(xmlReader.ReadSubtree());

                                try
                                    {
                                    AccessLevelEntity.Insert((NpgsqlConnection) connection, element);
                                    }
                                catch (Exception e)
                                    {
                                    // The line and position are where the reader sits after the
                                    // element was loaded, which is its end rather than its start.
                                    var lineInfo = (IXmlLineInfo) xmlReader;
                                    throw new ImportException(e, ExportEntityType.AccessLevel.ToString(), element)
                                        {LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition};
                                    }
                                }
                            }
                        }
                }, token);
            }

        private static async Task UpdateAccessLevelAlNoAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
            {
            progress.NotifyProgress("Обновление физических номеров уровней доступа");

            await Task.Run(() =>
                {
                    // Clears alno everywhere, then walks the levels by ascending id and gives
                    // consecutive numbers only to levels that have a pass with card status 1 or 2.
                    // For example, with levels 3, 5 and 8 and such passes only on 3 and 8, level 3
                    // gets 1, level 8 gets 2 and level 5 stays null.
                    const string sql = @"do $$ 
declare
  new_alno  integer;
  level_rec record;
begin
  new_alno := 1;
  update staff.acclname set alno = null;
  for level_rec in (select accesslevel
                      from staff.acclname
                     order by accesslevel asc) loop
    if exists (select 1
          from staff.pass p
         where p.accesslevel = level_rec.accesslevel
           and p.cardstatus in (1, 2)) then
      update staff.acclname
         set alno = new_alno
       where accesslevel = level_rec.accesslevel;
    
      new_alno := new_alno + 1;
    end if;
  end loop;
end; $$";

                    using (var cmd = new NpgsqlCommand(sql, (NpgsqlConnection) connection))
                        {
                        // The whole renumbering is one server-side statement, run synchronously on
                        // the thread started by Task.Run.
                        cmd.ExecuteNonQuery();
                        }
                }, token);
            }
        }
    }
