/*
 * Reloads access cards into staff.card from card elements of the import data. The delete and every
 * insert run synchronously inside one Task.Run. Each element is inserted through a static mapping,
 * and failures are rethrown as an ImportException holding the element and the reader's position.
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
    public class CardPart : IImportPart
        {
        private readonly IImportContext _importContext;

        public CardPart(IImportContext importContext)
            {
            _importContext = importContext;
            }

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
            {
            yield return ("ImportCards", ImportCardsAsync);
            }

        /// <summary>
        /// cardNo is parsed as a decimal long and written as upper-case hex, left-padded to 12
        /// characters, so 255 becomes 0000000000FF. PadLeft never truncates, so a value with more
        /// than 12 hex digits stays longer.
        /// </summary>
        private static readonly PostgresDbEntity CardEntity = new PostgresDbEntity("card", "staff.card",
            new PostgresDbEntity.Field("id", "cardid", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("cardNo", "fullcardcode", NpgsqlDbType.Varchar, x => long.Parse(x).ToString("X").PadLeft(12, '0')),
            new PostgresDbEntity.Field("domain", "carddomain", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("abbr", "cardabbr", NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("status", "cardstatus", NpgsqlDbType.Integer));

        private Task ImportCardsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
            {
            return Task.Run(() =>
                {
                    progress.NotifyProgress("Удаление ранее добавленных карт доступа");
                    // Only cards with a positive id are removed; rows whose cardid is zero or
                    // negative survive the reload.
                    using (var clearCardsCommand = new NpgsqlCommand("delete from staff.card where cardid > 0", (NpgsqlConnection)connection))
                        {
                        clearCardsCommand.ExecuteNonQuery();
                        }

                    progress.NotifyProgress("Импорт карт доступа");
                    using (var xmlReader = _importContext.GetEntityReader(ExportEntityType.Card))
                        {
                        while (xmlReader.Read())
                            {
                            if (xmlReader.Name.Equals("card"))
                                {
                                // ReadSubtree consumes the element and leaves the outer reader on
                                // its end tag, so the loop does not meet the same card twice.
                                XElement element = XElement.Load(xmlReader.ReadSubtree());

                                try
                                    {
                                    CardEntity.Insert((NpgsqlConnection) connection, element);
                                    }
                                catch (Exception e)
                                    {
                                    var lineInfo = (IXmlLineInfo) xmlReader;
                                    // The line and position come from the reader after the load,
                                    // which is the end of the failing element.
                                    throw new ImportException(e, ExportEntityType.Card.ToString(), element)
                                        {LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition};
                                    }
                                }
                            }
                        }
                }, token);
            }
        }
    }
