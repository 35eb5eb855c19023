/*
 * Imports door zone definitions into staff.pass_points through one named operation. The handler
 * streams the DoorZoneDefinition section on a thread-pool task, loads each doorZoneDefinition
 * element, and hands it to a shared entity mapping. Any failure is wrapped in ImportException with
 * the element and the reader's position.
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
	public class DoorZoneDefinitionPart : IImportPart
	{
		#region main

		private readonly IImportContext _importContext;

		public DoorZoneDefinitionPart(IImportContext importContext)
		{
			this._importContext = importContext;
		}

		public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
		{
			yield return ("ImportDoorZoneDefinition",
				ImportDoorZoneDefinitionAsync);
		}

		#endregion

		#region import door zone definition

		/// <summary>
		/// Pairs doorZoneNo with control_area_id, sdn with device_id and isInput with the boolean
		/// incoming column; no delete runs first, so this step only adds rows.
		/// </summary>
		private static readonly PostgresDbEntity DoorZoneDefinitionEntity
			= new PostgresDbEntity("doorZoneDefinition",
				"staff.pass_points",
				new PostgresDbEntity.Field("doorZoneNo", "control_area_id", NpgsqlTypes.NpgsqlDbType.Integer),
				new PostgresDbEntity.Field("sdn", "device_id", NpgsqlTypes.NpgsqlDbType.Integer),
				new PostgresDbEntity.Field("isInput", "incoming", NpgsqlTypes.NpgsqlDbType.Boolean));

		private async Task ImportDoorZoneDefinitionAsync(DbConnection connection,
			IProgressObserver progress,
			CancellationToken token)
		{
			progress.NotifyProgress("Импорт точек прохода областей контроля");
			await Task.Run(() =>
			{
				using (var reader = this._importContext.GetEntityReader(ExportEntityType.DoorZoneDefinition))
				{
					while (reader.Read())
					{
						// Only doorZoneDefinition elements are loaded; ReadSubtree consumes each
						// one, so the outer loop resumes after it.
						if (!reader.Name.Equals("doorZoneDefinition"))
						{
							continue;
						}

						var element = XElement.Load(reader.ReadSubtree());
						try
						{
							DoorZoneDefinitionEntity.Insert((NpgsqlConnection)connection, element);
						}
						catch (Exception e)
						{
							var li = (IXmlLineInfo)reader;
							throw new ImportException(e, ExportEntityType.DoorZoneDefinition.ToString(), element)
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
