/*
 * Loads map device rows from the export into MAP_DEVICES. The handler streams mapDevice elements
 * and inserts each one through a static, read-only OracleDbEntity shared by all instances. It
 * stops at the first failure with an ImportException that carries the element and the reader's
 * position. Apart from that entity, the only state is the import context supplied to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Graphics
{
	public class MapDevicePart : IImportPart
	{
		/// <summary>
		/// Most fields here are given a single name. Only sdn is given a separate export name,
		/// which maps to SUBDEVID. LEFT_, TOP_ and ZOOM are declared as Single and all the others
		/// as Int32. No field in this list has a converter.
		/// </summary>
		private static readonly OracleDbEntity MapDeviceDbEntity = new OracleDbEntity(
			"mapDevice",
			"MAP_DEVICES",
			new OracleDbEntity.Field("MDEV_ID", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("MAP_ID", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("sdn", "SUBDEVID", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("ELEMENTTYPE", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("PRIORITY", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("STATE", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("VIEWTYPE", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("ROTATION", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("SHOWNORM", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("LEFT_", global::Oracle.ManagedDataAccess.Client.OracleDbType.Single),
			new OracleDbEntity.Field("TOP_", global::Oracle.ManagedDataAccess.Client.OracleDbType.Single),
			new OracleDbEntity.Field("ZOOM", global::Oracle.ManagedDataAccess.Client.OracleDbType.Single),
			new OracleDbEntity.Field("P1", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("P2", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("P3", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("P4", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("P5", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("P6", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("P7", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("P8", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32));

		private readonly IImportContext _importContext;

		public MapDevicePart(IImportContext importContext)
		{
			_importContext = importContext;
		}

		public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers() 
		{
			yield return ("ImportMapDevices", ImportMapDevicesAsync);
		}

		/// <summary>
		/// The connection is cast to OracleConnection only inside the loop. Any other DbConnection
		/// type therefore fails with InvalidCastException at the first mapDevice element, and an
		/// export with no such elements never reaches the cast.
		/// </summary>
		public async Task ImportMapDevicesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
		{
			progress.NotifyProgress("Импорт устройств планов");

			// The token only guards the start of Task.Run; once the delegate runs, cancelling does
			// not interrupt the loop.
			await Task.Run(() =>
			{
				using (XmlReader reader = _importContext.GetEntityReader(ExportEntityType.MapDevice))
				{
					while (reader.Read())
					{
						if (reader.Name.Equals("mapDevice"))
						{
							// Loading the subtree reads the whole mapDevice element, so its
							// children are not matched again by the outer loop.
							var element = XElement.Load(reader.ReadSubtree());
							try
							{
								MapDeviceDbEntity.Insert((global::Oracle.ManagedDataAccess.Client.OracleConnection)connection, element);
							}
							catch (Exception ex)
							{
								// The position comes from the outer reader after the element was
								// loaded, so it points at or near the end of the failing element.
								var lineInfo = (IXmlLineInfo)reader;
								throw new ImportException(ex, ExportEntityType.MapDevice.ToString(), element)
								{
									LineNumber = lineInfo.LineNumber,
									LinePosition = lineInfo.LinePosition
								};
							}
						}
					}
				}
			}, token);
		}
	}
}
