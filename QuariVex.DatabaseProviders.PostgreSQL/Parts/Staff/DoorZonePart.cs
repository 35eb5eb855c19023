/*
 * Imports control areas into staff.control_areas from the export's DoorZone section. A single task
 * calls the entity's Clear step and then inserts each doorZone element through the same mapping,
 * so within one run the clear always comes before the first insert. Failures are wrapped in
 * ImportException with the element and the reader's position.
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
	public class DoorZonePart : IImportPart
	{
		#region main

		private readonly IImportContext _importContext;

		public DoorZonePart(IImportContext importContext)
		{
			this._importContext = importContext;
		}

		public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
		{
			yield return ("ImportDoorZones",
				ImportDoorZonesAsync);
		}

		#endregion

		#region import door zone

		/// <summary>
		/// Fields with one name give no separate column name; parent is written to
		/// parent_control_area_id, and keepStaffCount and useInWtp go to boolean columns.
		/// </summary>
		private static readonly PostgresDbEntity DoorZoneEntity
			= new PostgresDbEntity("doorZone",
				"staff.control_areas",
				new PostgresDbEntity.Field("doorZoneNo", "control_area_id", NpgsqlTypes.NpgsqlDbType.Integer),
				new PostgresDbEntity.Field("visible", NpgsqlTypes.NpgsqlDbType.Boolean),
				new PostgresDbEntity.Field("keepStaffCount", "enable_counter", NpgsqlTypes.NpgsqlDbType.Boolean),
				new PostgresDbEntity.Field("parent", "parent_control_area_id", NpgsqlTypes.NpgsqlDbType.Integer),
				new PostgresDbEntity.Field("name", NpgsqlTypes.NpgsqlDbType.Varchar),
				new PostgresDbEntity.Field("useInWtp", "enable_attendance", NpgsqlTypes.NpgsqlDbType.Boolean),
				new PostgresDbEntity.Field("level", NpgsqlTypes.NpgsqlDbType.Integer));

		private Task ImportDoorZonesAsync(DbConnection connection,
			IProgressObserver progress,
			CancellationToken token)
		{
			// Progress is reported from inside the task, so the observer is called on a
			// thread-pool thread; the token only decides whether the task starts.
			return Task.Run(() =>
			{
				progress.NotifyProgress("Удаление ранее добавленных областей контроля");
				DoorZoneEntity.Clear((NpgsqlConnection)connection);

				progress.NotifyProgress("Импорт областей контроля");
				using (var reader = this._importContext.GetEntityReader(ExportEntityType.DoorZone))
				{
					while (reader.Read())
					{
						if (!reader.Name.Equals("doorZone"))
						{
							continue;
						}

						var element = XElement.Load(reader.ReadSubtree());
						try
						{
							DoorZoneEntity.Insert((NpgsqlConnection)connection, element);
						}
						catch (Exception e)
						{
							var li = (IXmlLineInfo)reader;
							throw new ImportException(e, ExportEntityType.DoorZone.ToString(), element)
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
