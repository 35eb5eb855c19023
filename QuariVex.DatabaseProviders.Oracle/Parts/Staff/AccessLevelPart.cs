/*
 * Replaces the ACCLNAME access-level table with rows read from the export, then numbers the levels
 * that are in use. GetOperationsHandlers hands out two named steps in this order. The import step
 * deletes every ACCLNAME row and inserts one row per accessLevel element through the static
 * AccessLevelEntity map. The update step assigns ALNO values from PASS data, so it only gives a
 * level a number once passes have been imported.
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
	public class AccessLevelPart : IImportPart
	{
		private readonly IImportContext _importContext;

		/// <summary>
		/// Maps accessLevel elements to ACCLNAME columns. The two flags go through bool.Parse, so
		/// "true" or "False" become 1 or 0, while "1" or an empty value throws and is wrapped in an
		/// ImportException.
		/// </summary>
		private static readonly OracleDbEntity AccessLevelEntity = new OracleDbEntity(
			"accessLevel",
			"ACCLNAME",
			new OracleDbEntity.Field(
				"id",
				"ACCESSLEVEL",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"name",
				"ACCESSLEVELNAME",
				OracleDbType.Varchar2),
			new OracleDbEntity.Field(
				"isDefault",
				"ISDEFAULT",
				OracleDbType.Int32,
				s => bool.Parse(s) ? 1 : 0),
			new OracleDbEntity.Field(
				"isSimplified",
				"ISSIMPLIFIED",
				OracleDbType.Int32,
				s => bool.Parse(s) ? 1 : 0));

		public AccessLevelPart(IImportContext importContext)
		{
			_importContext = importContext;
		}

		public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
		{
			yield return ("ImportAccessLevels", ImportAccessLevelsAsync);
			yield return ("UpdateAccessLevelAlNo", UpdateAccessLevelAlNoAsync);
		}

		private Task ImportAccessLevelsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
		{
			return Task.Run(() =>
				{
					progress.NotifyProgress("Удаление ранее добавленных уровней доступа");
					// Clears every ACCLNAME row, including any that PassPart inserted for
					// emptyAccessLevel elements, so a rerun starts from an empty table.
					using (var command = new OracleCommand("DELETE FROM ACCLNAME", (OracleConnection)connection))
					{
						command.ExecuteNonQuery();
					}

					progress.NotifyProgress("Импорт уровней доступа");

					using (var reader = _importContext.GetEntityReader(ExportEntityType.AccessLevel))
					{
						while (reader.Read())
						{
							if (!reader.Name.Equals("accessLevel"))
								continue;

							var element = XElement.Load(reader.ReadSubtree());

							try
							{
								AccessLevelEntity.Insert((OracleConnection)connection, element);
							}
							catch (Exception exception)
							{
								var lineInfo = (IXmlLineInfo)reader;
								throw new ImportException(exception, ExportEntityType.AccessLevel.ToString(), element)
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

		private static async Task UpdateAccessLevelAlNoAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
		{
			progress.NotifyProgress("Обновление физических номеров уровней доступа");

			await Task.Run(() =>
				{
					// Resets ALNO everywhere, then walks the levels by ascending ACCESSLEVEL and
					// numbers from 1 only those held by a PASS row with CARDSTATUS 1 or 2. For an
					// unused level the SELECT INTO finds no row, and the WHEN OTHERS handler sets
					// 0. For levels 3, 5 and 8 with passes only on 3 and 8, ALNO becomes 1, NULL
					// and 2.
					using (OracleCommand command = new OracleCommand(
						@"DECLARE
  NEW_ALNO   INTEGER;
  PASS_EXIST SMALLINT;
BEGIN
  NEW_ALNO := 1;
  UPDATE ACCLNAME SET ALNO = NULL;
  FOR REC IN (SELECT ACCESSLEVEL FROM ACCLNAME ORDER BY ACCESSLEVEL ASC) LOOP
    BEGIN
      SELECT 1
        INTO PASS_EXIST
        FROM DUAL
       WHERE EXISTS (SELECT 1
                FROM PASS P
               WHERE P.ACCESSLEVEL = REC.ACCESSLEVEL
                 AND P.CARDSTATUS IN (1, 2));
    EXCEPTION
      WHEN OTHERS THEN
        PASS_EXIST := 0;
    END;
  
    IF PASS_EXIST = 1 THEN
      UPDATE ACCLNAME
         SET ALNO = NEW_ALNO
       WHERE ACCESSLEVEL = REC.ACCESSLEVEL;
    
      NEW_ALNO := NEW_ALNO + 1;
    END IF;
  END LOOP;
  COMMIT;
END;",
						(OracleConnection)connection) { BindByName = true }
					)
					{
						command.ExecuteNonQuery();

					}
				}
				, token);
		}
	}
}
