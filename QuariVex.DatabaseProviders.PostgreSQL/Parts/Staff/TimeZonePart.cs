/*
 * Replaces the stored time blocks and time zones with those from the export. Block rows are
 * cleared first, then each timeZone element is read. One element carries both block and zone
 * columns, and two field mappings read it into staff.time_blocks and staff.time_zones. A block row
 * is written only when BLOCKNO differs from the previous element's, so the input is expected to be
 * grouped by block number. A zone row is written for every element.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Npgsql;
using VersionConverter.Common;
using EntityType = VersionConverter.Common.ExportEntityType;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Staff
{
    /// <summary>
    /// Временные зоны
    /// </summary>
    public class TimeZonePart : IImportPart
    {
        /// <summary>
        /// Supplies the XML reader for exported time zones.
        /// </summary>
        private readonly IImportContext _importContext;
        /// <summary>
        /// Сущность временного блока
        /// </summary>
        private static readonly PostgresDbEntity TimeBlockEntity = new PostgresDbEntity(
            // тип выгружаемой сущности (в аттрибуте xml-элемента)
            "timeZone",
            // таблица
            "staff.time_blocks",
            // поля
            new PostgresDbEntity.Field("BLOCKNAME", "blockname", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("BLOCKNO", "blockno", NpgsqlTypes.NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("PERIOD", "period", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("STARTDATE", "startdate", NpgsqlTypes.NpgsqlDbType.Timestamp),
            new PostgresDbEntity.Field("ELSNOTUSEHOL", "elsnotusehol", NpgsqlTypes.NpgsqlDbType.Smallint)
            );

        /// <summary>
        /// Сущность временной зоны
        /// </summary>
        private static readonly PostgresDbEntity TimeZoneEntity = new PostgresDbEntity(
            "timeZone",
            "staff.time_zones",
            new PostgresDbEntity.Field("BLOCKNO", "blockno", NpgsqlTypes.NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("ZONENO", "zoneno", NpgsqlTypes.NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("ZONENAME", "zonename", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("STARTTIME", "starttime", NpgsqlTypes.NpgsqlDbType.Timestamp),
            new PostgresDbEntity.Field("ENDTIME", "endtime", NpgsqlTypes.NpgsqlDbType.Timestamp),
            new PostgresDbEntity.Field("SUNDAY", "sunday", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("MONDAY", "monday", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("TEUSDAY", "teusday", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("WEDNESDAY", "wednesday", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("THIRSDAY", "thirsday", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("FRIDAY", "friday", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("SATURDAY", "saturday", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("HOLIDAY", "holiday", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("HOLIDAY2", "holiday2", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY8", "day8", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY9", "day9", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY10", "day10", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY11", "day11", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY12", "day12", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY13", "day13", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY14", "day14", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY15", "day15", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY16", "day16", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY17", "day17", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY18", "day18", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY19", "day19", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY20", "day20", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY21", "day21", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY22", "day22", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY23", "day23", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY24", "day24", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY25", "day25", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY26", "day26", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY27", "day27", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY28", "day28", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY29", "day29", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY30", "day30", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("DAY31", "day31", NpgsqlTypes.NpgsqlDbType.Smallint)
            );

        /// <param name="importContext">Контекст импорта</param>
        public TimeZonePart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        /// <inheritdoc />
        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            // The operation name is the key under which the import runner finds this handler.
            yield return ("ImportTimeZones", ImportTimeZonesAsync);
        }

        /// <summary>
        /// Загрузка временных зон
        /// </summary>
        private Task ImportTimeZonesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            // The clear and the inserts share one pool-thread task; if the token is already
            // cancelled, neither runs. The method returns the task directly instead of awaiting
            // it.
            return Task.Run(() =>
            {
                progress.NotifyProgress("Удаление ранее добавленных временных блоков и временных зон");
                // Only the block entity's Clear is called here; this method makes no separate
                // Clear call for the zone table.
                TimeBlockEntity.Clear((NpgsqlConnection) connection);

                progress.NotifyProgress("Импорт временных блоков и временных зон");
                using (var reader = _importContext.GetEntityReader(EntityType.TimeZone))
                {
                    // -1 is the "no block yet" sentinel, so the first element always starts a
                    // block unless its BLOCKNO is itself -1.
                    int lastBlockId = -1;
                    while (reader.Read())
                    {
                        // Only timeZone elements are loaded; the root, whitespace and other nodes
                        // are skipped.
                        if (!reader.Name.Equals("timeZone")) continue;
                        var element = XElement.Load(reader.ReadSubtree());
                        try
                        {
                            // Only consecutive equal numbers are merged. For BLOCKNO values 1, 1,
                            // 2, 1 this inserts block rows for 1, 2 and 1 again (three inserts)
                            // and four zone rows.
                            int currentBlockId = XmlHelper.GetInt(element, "BLOCKNO");
                            if (currentBlockId != lastBlockId)
                            {
                                // Reads BLOCKNAME, BLOCKNO, PERIOD, STARTDATE and ELSNOTUSEHOL
                                // from the same element as the zone.
                                TimeBlockEntity.Insert((NpgsqlConnection) connection, element);
                                // Updated only after a successful insert, so the number is
                                // recorded only once its block row exists.
                                lastBlockId = currentBlockId;
                            }

                            // Every element yields a zone row; its BLOCKNO ties it to the block
                            // inserted at or before it.
                            TimeZoneEntity.Insert((NpgsqlConnection) connection, element);
                        }
                        catch (Exception e)
                        {
                            // The position comes from the outer reader, which at this point sits
                            // at or just past the failing element.
                            var li = (IXmlLineInfo) reader;
                            // Ends the import at the first failing element, after the earlier
                            // clear and any rows already inserted.
                            throw new ImportException(e, EntityType.TimeZone.ToString(), element)
                            {
                                LineNumber = li.LineNumber,
                                LinePosition = li.LinePosition
                            };
                        }
                    }
                }
            }, token);
        }
    }
}
