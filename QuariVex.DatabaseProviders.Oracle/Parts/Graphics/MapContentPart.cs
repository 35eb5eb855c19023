/*
 * Copies mapContent elements from the export into MAP_CONTENT, with one Insert per element,
 * through a static OracleDbEntity that maps export names to columns and Oracle types. The single
 * handler runs the whole read-and-insert loop on a pool thread. It aborts at the first row that
 * fails and wraps the error with the element and the reader's position.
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
	public class MapContentPart : IImportPart
	{
		/// <summary>
		/// Each Field pairs an export name with a column and an Oracle type. The blob field is also
		/// given Convert.FromBase64String as a converter, so the export carries that content as
		/// base64 text rather than raw bytes.
		/// </summary>
		private static readonly OracleDbEntity MapContentEntity = new OracleDbEntity(
			"mapContent",
			"MAP_CONTENT",
			new OracleDbEntity.Field("id", "MAP_CONTENT_ID", global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32),
			new OracleDbEntity.Field("name", "NAME", global::Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2),
			new OracleDbEntity.Field("format", "FORMAT", global::Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2),
			new OracleDbEntity.Field("fileName", "FILENAME", global::Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2),
			new OracleDbEntity.Field("blobContent", "BLOB_CONTENT", global::Oracle.ManagedDataAccess.Client.OracleDbType.Blob, Convert.FromBase64String));

		private readonly IImportContext _importContext;

		public MapContentPart(IImportContext importContext)
		{
			_importContext = importContext;
		}

		public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers() 
		{
			yield return ("ImportMapContent", ImportMapContentAsync);
		}

		private async Task ImportMapContentAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
		{
			progress.NotifyProgress("Импорт изображений планов");

			// Only Task.Run receives the token, so the loop runs to the end or to the first error
			// once it has started.
			await Task.Run(() => 
			{
				using (XmlReader reader = _importContext.GetEntityReader(ExportEntityType.MapContent))
				{
					while (reader.Read())
					{
						if (reader.Name.Equals("mapContent"))
						{
							// Loading the subtree reads the entire mapContent element, so the loop
							// continues after it rather than inside it.
							var element = XElement.Load(reader.ReadSubtree());
							try
							{
								MapContentEntity.Insert((global::Oracle.ManagedDataAccess.Client.OracleConnection)connection, element);
							}
							catch (Exception ex)
							{
								var lineInfo = (IXmlLineInfo)reader;
								throw new ImportException(ex, ExportEntityType.MapContent.ToString(), element)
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
