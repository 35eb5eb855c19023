/*
 * Replaces time blocks and time zones in the database with those in the export. The operation
 * first clears the TIME_BLOCKS map, then reads timeZone records, each carrying both its block's
 * columns and the zone's own columns. A record inserts a TIME_BLOCKS row only when its BLOCKNO
 * differs from the previous record's, and always inserts a TIME_ZONES row, so two field maps read
 * the same XML element. The records must arrive grouped by block for each block to be written
 * once.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Oracle.ManagedDataAccess.Client;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Staff
{

	public class TimeZonePart : IImportPart
	{
		/// <summary>
		/// Block columns taken from each timeZone record; BLOCKNO is what ties a block to the zones
		/// written through TimeZoneEntity.
		/// </summary>
		private static readonly OracleDbEntity TimeBlockEntity = new OracleDbEntity("timeZone", "TIME_BLOCKS", new OracleDbEntity.Field[] {
			new OracleDbEntity.Field("BLOCKNAME", OracleDbType.Varchar2),
			new OracleDbEntity.Field("BLOCKNO", OracleDbType.Int64),
			new OracleDbEntity.Field("PERIOD", OracleDbType.Int64),
			new OracleDbEntity.Field("STARTDATE", OracleDbType.Date),
			new OracleDbEntity.Field("ELSNOTUSEHOL", OracleDbType.Int64)});


		/// <summary>
		/// Zone columns from the same timeZone record: BLOCKNO again, a flag column per weekday,
		/// two holiday columns and DAY8 to DAY31.
		/// </summary>
		private static readonly OracleDbEntity TimeZoneEntity = new OracleDbEntity("timeZone", "TIME_ZONES", new OracleDbEntity.Field[] {
			new OracleDbEntity.Field("BLOCKNO", OracleDbType.Int64),
			new OracleDbEntity.Field("ZONENO", OracleDbType.Int64),
			new OracleDbEntity.Field("ZONENAME", OracleDbType.Varchar2),
			new OracleDbEntity.Field("STARTTIME", OracleDbType.Date),
			new OracleDbEntity.Field("ENDTIME", OracleDbType.Date),
			new OracleDbEntity.Field("SUNDAY", OracleDbType.Int64),
			new OracleDbEntity.Field("MONDAY", OracleDbType.Int64),
			new OracleDbEntity.Field("TEUSDAY", OracleDbType.Int64),
			new OracleDbEntity.Field("WEDNESDAY", OracleDbType.Int64),
			new OracleDbEntity.Field("THIRSDAY", OracleDbType.Int64),
			new OracleDbEntity.Field("FRIDAY", OracleDbType.Int64),
			new OracleDbEntity.Field("SATURDAY", OracleDbType.Int64),
			new OracleDbEntity.Field("HOLIDAY", OracleDbType.Int64),
			new OracleDbEntity.Field("HOLIDAY2", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY8", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY9", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY10", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY11", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY12", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY13", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY14", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY15", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY16", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY17", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY18", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY19", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY20", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY21", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY22", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY23", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY24", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY25", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY26", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY27", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY28", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY29", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY30", OracleDbType.Int64),
			new OracleDbEntity.Field("DAY31", OracleDbType.Int64)});

		private readonly IImportContext _importContext;

		public TimeZonePart(IImportContext importContext)
		{
			_importContext = importContext;
		}

		public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
		{
			yield return ("ImportTimeZones", ImportTimeZonesAsync);
		}

		/// <summary>
		/// This method is not async: the Task from Task.Run is returned directly, and the progress
		/// messages are sent from inside it, so they appear only once the work has started.
		/// </summary>
		private Task ImportTimeZonesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
		{
			return Task.Run(() =>
			{
				progress.NotifyProgress("Удаление ранее добавленных временных блоков и временных зон");

				// Clearing happens before the reader is opened, so it runs even when the export
				// holds no timeZone records.
				TimeBlockEntity.Clear((OracleConnection)connection);

				progress.NotifyProgress("Импорт временных блоков и временных зон");
				using (var reader = _importContext.GetEntityReader(ExportEntityType.BTimeZone))
				{
					// -1 marks that no block has been written yet, so the first record always
					// inserts its block, unless its own BLOCKNO is -1.
					int lastBlockNo = -1;

					while (reader.Read())
					{
						if (!reader.Name.Equals("timeZone"))
						{
							continue;
						}

						var xRecord = XElement.Load(reader.ReadSubtree());
						try
						{
							// Вставляем временной блок только один раз
							var currentBlockNo = XmlHelper.GetInt(xRecord, "BLOCKNO");
							// Only a change from the previous record counts. A BLOCKNO sequence of
							// 1, 1, 2 writes blocks 1 and 2 once each along with three zones,
							// while 1, 2, 1 writes block 1 twice.
							if (currentBlockNo != lastBlockNo)
							{
								TimeBlockEntity.Insert((OracleConnection)connection, xRecord);
								// This is updated only after the block insert succeeded; if that
								// insert throws, the catch ends the import anyway.
								lastBlockNo = currentBlockNo;
							}
							// Zone'ы всегда привязаны к конкретному блоку
							TimeZoneEntity.Insert((OracleConnection)connection, xRecord);
						}
						catch (Exception ex)
						{
							// The exception carries the whole timeZone element, so a failure in
							// either the block insert or the zone insert is reported with the same
							// record.
							var lineInfo = (IXmlLineInfo)reader;
							throw new ImportException(ex, ExportEntityType.BTimeZone.ToString(), xRecord)
							{
								LineNumber = lineInfo.LineNumber,
								LinePosition = lineInfo.LinePosition
							};
						}
					}
				}
			}, token);
		}
	}
}
