/*
 * Loads access-level composition rows into PACCLEV from the export reader, with one insert per
 * accessLevelStructure element. The static AccessLevelStructureEntity maps sdn, accessLevelId and
 * blockNo to SUBDEVICENO, ACCESSLEVEL and BLOCKNO. Unlike the access-level import, it deletes
 * nothing first, so running it twice issues the inserts again.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Staff
{
	public class AccessLevelStructurePart : IImportPart
	{
		private readonly IImportContext _importContext;

		private static readonly OracleDbEntity AccessLevelStructureEntity = new OracleDbEntity(
			"accessLevelStructure",
			"PACCLEV",
			new OracleDbEntity.Field(
				"sdn",
				"SUBDEVICENO",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"accessLevelId",
				"ACCESSLEVEL",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"blockNo",
				"BLOCKNO",
				OracleDbType.Int32));

		public AccessLevelStructurePart(IImportContext importContext)
		{
			_importContext = importContext;
		}

		public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
		{
			yield return ("ImportAccessLevelStructure", ImportAccessLevelStructureAsync);
		}

		private async Task ImportAccessLevelStructureAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
		{
			progress.NotifyProgress("Импорт состава уровней доступа");

			// The token only keeps the work from starting once it is cancelled; the loop itself
			// does not check it.
			await Task.Run(() =>
				{
					using (var reader = _importContext.GetEntityReader(ExportEntityType.AccessLevelStructure))
					{
						while (reader.Read())
						{
							// Every node the reader visits that is not named accessLevelStructure
							// is skipped.
							if (!reader.Name.Equals("accessLevelStructure"))
								continue;

							var element = XElement.Load(reader.ReadSubtree());

							try
							{
								AccessLevelStructureEntity.Insert((OracleConnection)connection, element);
							}
							catch (Exception exception)
							{
								// A failed insert is rethrown as an ImportException carrying the
								// entity name, the element, and the reader's line and column at
								// that moment.
								var lineInfo = (IXmlLineInfo)reader;
								throw new ImportException(exception, ExportEntityType.AccessLevelStructure.ToString(), element)
								{
									LineNumber = lineInfo.LineNumber,
									LinePosition = lineInfo.LinePosition
								};
							}
						}
					}
				}
				, token);
		}
	}
}
