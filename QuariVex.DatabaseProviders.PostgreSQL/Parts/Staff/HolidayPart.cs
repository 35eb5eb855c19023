/*
 * Imports holidays from the export's Holiday section into staff.holidays through one named
 * operation. Each holiday element is streamed on a thread-pool task into a shared entity mapping,
 * and any failure is wrapped in ImportException.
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

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Staff
{
	public class HolidayPart : IImportPart
	{
		#region main

		private readonly IImportContext _importContext;

		public HolidayPart(IImportContext importContext)
		{
			this._importContext = importContext;
		}

		public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
		{
			yield return ("ImportHolidays",
				ImportHolidaysAsync);
		}

		#endregion

		#region import holidays

		/// <summary>
		/// date goes to the timestamp column hdate, name to name, and type to the smallint
		/// holidaytype; nothing is deleted beforehand, so this step only adds rows.
		/// </summary>
		private static readonly PostgresDbEntity HolidayEntity
			= new PostgresDbEntity("holiday",
				"staff.holidays",
				new PostgresDbEntity.Field("date", "hdate", NpgsqlTypes.NpgsqlDbType.Timestamp),
				new PostgresDbEntity.Field("name", "name", NpgsqlTypes.NpgsqlDbType.Varchar),
				new PostgresDbEntity.Field("type", "holidaytype", NpgsqlTypes.NpgsqlDbType.Smallint));

		private async Task ImportHolidaysAsync(DbConnection connection,
			IProgressObserver progress,
			CancellationToken token)
		{
			progress.NotifyProgress("Импорт праздничных дней");
			await Task.Run(() =>
			{
				using (var reader = this._importContext.GetEntityReader(ExportEntityType.Holiday))
				{
					while (reader.Read())
					{
						// Only holiday elements are loaded; ReadSubtree consumes each whole
						// element before the next Read.
						if (!reader.Name.Equals("holiday"))
						{
							continue;
						}

						var element = XElement.Load(reader.ReadSubtree());
						try
						{
							HolidayEntity.Insert((NpgsqlConnection)connection, element);
						}
						catch (Exception e)
						{
							var li = (IXmlLineInfo)reader;
							throw new ImportException(e, ExportEntityType.Holiday.ToString(), element)
							{
								LineNumber = li.LineNumber,
								LinePosition = li.LinePosition
							};
						}
					}
				}
			}, token);
		}

		#endregion
	}
}
