/*
 * Copies photo identification display settings from the export into the PHOTOIDWS table, one row
 * per photoIdSettings element. The single registered operation reads the PhotoIdSettings entity
 * and inserts each matching record through the static field map. It stops at the first failing
 * record with an ImportException that carries the record and the reader position.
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
	public class PhotoIdentificationPart : IImportPart
	{
		/// <summary>
		/// Unlike the other maps, each field here gives two names: a short one such as sdn or xPos,
		/// and the PHOTOIDWS column such as SUBDEVICENO or X_POS. Only these five values are
		/// written.
		/// </summary>
		private static readonly OracleDbEntity PhotoIdentificationEntity = new OracleDbEntity("photoIdSettings", "PHOTOIDWS", new OracleDbEntity.Field[] {
			new OracleDbEntity.Field("profileId","PROFILEID", OracleDbType.Int64),
			new OracleDbEntity.Field("sdn","SUBDEVICENO", OracleDbType.Int64),
			new OracleDbEntity.Field("xPos","X_POS", OracleDbType.Int64),
			new OracleDbEntity.Field("yPos","Y_POS", OracleDbType.Int64),
			new OracleDbEntity.Field("subText","SUBTEXT", OracleDbType.Varchar2)
			});


		private readonly IImportContext _importContext;

		public PhotoIdentificationPart(IImportContext importContext)
		{
			_importContext = importContext;
		}

		public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
		{
			yield return ("ImportPhotoIdentification", ImportPhotoIdentificationAsync);
		}


		private async Task ImportPhotoIdentificationAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
		{
			progress.NotifyProgress("Импорт настроек отображения форм фотоидентификации");

			await Task.Run(() =>
			{
				using (var reader = _importContext.GetEntityReader(ExportEntityType.PhotoIdSettings))
				{
					while (reader.Read())
					{
						// Elements with any other name are skipped, so only photoIdSettings
						// records become rows.
						if (!reader.Name.Equals("photoIdSettings"))
						{
							continue;
						}

						// The record is loaded before the try so that a failed insert can report
						// the whole record along with the reader position.
						var xRecord = XElement.Load(reader.ReadSubtree());
						try
						{
							PhotoIdentificationEntity.Insert((OracleConnection)connection, xRecord);
						}
						catch (Exception ex)
						{
							var lineInfo = (IXmlLineInfo)reader;
							throw new ImportException(ex, ExportEntityType.PhotoIdSettings.ToString(), xRecord)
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
