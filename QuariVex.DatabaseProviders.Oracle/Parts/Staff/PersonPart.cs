/*
 * Imports person records from the export into the PERSON table, then brings the GTABLENO sequence
 * up to date with the personnel numbers just loaded. Each person element is inserted through the
 * static PersonEntity field map, and a failing record stops the import with an ImportException
 * that holds the record and the reader position. Once every record is in, a second step reads the
 * largest all-digit TABLENO and the sequence's last_number. When the table holds the larger
 * number, it asks ServicePart to move GTABLENO past it. The maximum is meaningful only because it
 * is computed after all inserts.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Oracle.ManagedDataAccess.Client;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Staff
{
	public class PersonPart : IImportPart
	{
		/// <summary>
		/// Field map from person records into PERSON; the Oracle type decides how each text value
		/// is bound. Two columns carry converters: PHOTO decodes base64 and writes DBNull for an
		/// empty string, and COMMENTS keeps at most 255 characters, so a 300-character comment is
		/// cut to its first 255.
		/// </summary>
		private static readonly OracleDbEntity PersonEntity = new OracleDbEntity("person", "PERSON", new OracleDbEntity.Field[] {
			new OracleDbEntity.Field("PERSONID", OracleDbType.Int64),
			new OracleDbEntity.Field("PERSONCATID", OracleDbType.Int64),
			new OracleDbEntity.Field("NAME", OracleDbType.Varchar2),
			new OracleDbEntity.Field("FIRSTNAME", OracleDbType.Varchar2),
			new OracleDbEntity.Field("SECONDNAME", OracleDbType.Varchar2),
			new OracleDbEntity.Field("TABLENO", OracleDbType.Varchar2),
			new OracleDbEntity.Field("AUTOTABLENO", OracleDbType.Int64),
			new OracleDbEntity.Field("CORP_CODE", OracleDbType.Varchar2),
			new OracleDbEntity.Field("PHOTO", OracleDbType.Blob, s => s.Length>0 ? Convert.FromBase64String(s) : (object)DBNull.Value),
			new OracleDbEntity.Field("COMMENTS", OracleDbType.Varchar2, s => s.Substring(0,Math.Min(s.Length,255))),
			new OracleDbEntity.Field("PHONE", OracleDbType.Varchar2),
			new OracleDbEntity.Field("POSTID", OracleDbType.Int64),
			new OracleDbEntity.Field("UP_NAME", OracleDbType.Varchar2),
			new OracleDbEntity.Field("UP_FIRSTNAME", OracleDbType.Varchar2),
			new OracleDbEntity.Field("UP_SECONDNAME", OracleDbType.Varchar2),
			new OracleDbEntity.Field("UP_TABLENO", OracleDbType.Varchar2),
			new OracleDbEntity.Field("DOCTYPEID", OracleDbType.Int64),
			new OracleDbEntity.Field("DOCSER", OracleDbType.Varchar2),
			new OracleDbEntity.Field("DOCNO", OracleDbType.Varchar2),
			new OracleDbEntity.Field("DOCISSUEDATE", OracleDbType.Date),
			new OracleDbEntity.Field("DOCISSUEORGANID", OracleDbType.Int64),
			new OracleDbEntity.Field("BIRTHDATE", OracleDbType.Date),
			new OracleDbEntity.Field("BIRTHPLACE", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDRESS", OracleDbType.Varchar2),
			new OracleDbEntity.Field("SITIZENSHIPID", OracleDbType.Int64),
			new OracleDbEntity.Field("SEX", OracleDbType.Int64),
			new OracleDbEntity.Field("PRIORITY", OracleDbType.Int64),
			new OracleDbEntity.Field("DEPID", OracleDbType.Int64),
			new OracleDbEntity.Field("CREATEDATE", OracleDbType.Date),
			new OracleDbEntity.Field("CANCONFIRMREQUESTS", OracleDbType.Int64),
			new OracleDbEntity.Field("ADDFLD1", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD2", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD3", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD4", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD5", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD6", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD7", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD8", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD9", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD10", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD11", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD12", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD13", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD14", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD15", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD16", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD17", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD18", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD19", OracleDbType.Varchar2),
			new OracleDbEntity.Field("ADDFLD20", OracleDbType.Varchar2),
		});

		private readonly IImportContext _importContext;
		private readonly ServicePart _servicePart;

		public PersonPart(IImportContext importContext, ServicePart servicePart)
		{
			_importContext = importContext;
			_servicePart = servicePart;
		}

		public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
		{
			yield return ("ImportPersons", ImportPersonsAsync);
		}

		private async Task ImportPersonsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
		{
			progress.NotifyProgress("Импорт персон");

			await Task.Run(() =>
			{
				using (var reader = _importContext.GetEntityReader(ExportEntityType.BPerson))
				{
					while (reader.Read())
					{
						// Only person elements are inserted; the root and any other nodes are
						// passed over.
						if (!reader.Name.Equals("person"))
						{
							continue;
						}

						// The record is loaded before the try so that the catch can attach it to
						// the ImportException.
						var xRecord = XElement.Load(reader.ReadSubtree());
						try
						{
							PersonEntity.Insert((OracleConnection)connection, xRecord);
						}
						catch (Exception ex)
						{
							var lineInfo = (IXmlLineInfo)reader;
							throw new ImportException(ex, ExportEntityType.BPerson.ToString(), xRecord)
							{
								LineNumber = lineInfo.LineNumber,
								LinePosition = lineInfo.LinePosition
							};
						}
					}
				}
			}, token);

			// Здесь идет запрос максимального значения + актуализация значения последовательности.
			progress.NotifyProgress("Актуализация значения последовательности для генерации табельного номера персоны");

			// This runs only after the insert task has completed, so the maximum below sees every
			// imported personnel number.
			await Task.Run(() =>
			{
				// Only personnel numbers made of digits alone are considered, compared as numbers up
				// to the largest Int64 value. The CASE keeps to_number away from numbers with other
				// characters, whatever order Oracle applies the filters in.
				var tablenoQueryCmd = new OracleCommand(@"with tablenumbers as
 (select case when f_stripstring(tableno, '1234567890') is null then to_number(tableno) end as tn
    from person
   where (f_stripstring(tableno, '1234567890') is null))
select max(t.tn) from tablenumbers t where t.tn <= 9223372036854775807", (OracleConnection)connection);

				// last_number is read from the data dictionary rather than by calling NEXTVAL, so
				// the check itself does not consume a sequence value.
				var sequenceQueryCmd = new OracleCommand(@"select sq.last_number
  from User_Sequences sq
 where sq.sequence_name = 'GTABLENO'", (OracleConnection)connection);

				using (tablenoQueryCmd)
				using (sequenceQueryCmd)
				{
					// ExecuteScalar returns the first column of the first row. For the max query,
					// that value is DBNull when no all-digit numbers exist. For the sequence
					// query, the result is null when no GTABLENO row is found.
					var maxTablenoValue = tablenoQueryCmd.ExecuteScalar();
					var sequenceValue = sequenceQueryCmd.ExecuteScalar();

					// Without any numeric personnel number there is nothing to align, so the
					// sequence is left untouched.
					if ((maxTablenoValue == null) || maxTablenoValue.Equals(DBNull.Value) )
					{
						return;
					}

					// The <= filter in the query keeps this conversion within Int64.
					// Convert.ToInt64 turns a null sequenceValue into 0, so a missing GTABLENO row
					// counts as 0 and any positive maximum triggers the update.
					var maxValue = Convert.ToInt64(maxTablenoValue);
					// Example: numbers 120 and 0099 give a maximum of 120. With last_number 100
					// the sequence is handed 121, while a last_number of 120 or 150 leaves it
					// alone, since only a strictly larger maximum counts.
					if (maxValue > Convert.ToInt64(sequenceValue))
					{
						// The pre-increment passes one more than the largest existing number, not
						// the number itself.
						_servicePart.UpdateSequenceByNextValue((OracleConnection)connection, "GTABLENO", ++maxValue);
					}
				}
			}, token);
		}
	}
}
