/*
 * Imports pass auto-numbering settings in two passes over the export. The first pass takes three
 * flag elements, checks that each holds an integer, and writes it into a named bconsts row through
 * UpdateConstValue. The second pass takes currentState records and, by pass type, hands each
 * stored number to ServicePart for one of three Oracle sequences. The second pass starts only
 * after the first has finished, and a missing reader skips only its own pass. A failing record
 * stops the import with an ImportException that carries the record and the reader's position.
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
	/// <summary>
	/// Обработчик для настроек автонумерации в шаблонах пропуска
	/// </summary>
	public class PassNumerationSettingsPart : IImportPart
	{
		private readonly IImportContext _importContext;
		private readonly ServicePart _servicePart;

		/// <summary>
		/// Names of the bconsts rows that the autoPassNumber, autoPassNumClear and
		/// autoPassNumWithYear elements are written to, all kept in the COMMON group.
		/// </summary>
		private const string NumerationEnabledConstName = "AUTO_PASS_NUMBER";
		private const string NumerationAutoClearConstName = "AUTO_PASS_NUM_CLEAR";
		private const string NumerationUseYearConstName = "AUTO_PASS_NUM_WITHYEAR";
		private const string NumerationConstGroup = "COMMON";

		/// <summary>
		/// Oracle sequences that hold the numbering for each pass type; the switch over
		/// PassTypeEnum picks one per currentState record.
		/// </summary>
		private const string ConstNumerationSequenceName = "SQ_PASS_NUM_CONST";
		private const string OnceNumerationSequenceName = "SQ_PASS_NUM_ONCE";
		private const string TempNumerationSequenceName = "SQ_PASS_NUM_TEMP";

		public PassNumerationSettingsPart(IImportContext importContext, ServicePart servicePart)
		{
			_importContext = importContext;
			_servicePart = servicePart;
		}

		public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
		{
			yield return ("ImportPassNumerationSettings", ImportPassNumerationAsync);
		}

		private async Task ImportPassNumerationAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
		{
			progress.NotifyProgress("Импорт настроек автонумерации пропусков");

			// The synchronous XML and database work runs on the thread pool; the token only stops
			// it from starting when already cancelled, since the loop never checks it.
			await Task.Run(() =>
			{
				var reader = _importContext.GetEntityReader(ExportEntityType.BAutoTempPassNumeration);
				if (reader == null)
				{
					return;
				}
				using (reader)
				{
					while (reader.Read())
					{
						// Any other node the reader passes is skipped; only these three flag
						// elements are loaded.
						if ((reader.Name != "autoPassNumber")
							&& (reader.Name != "autoPassNumWithYear")
							&& (reader.Name != "autoPassNumClear")
						)
						{
							continue;
						}
						var xRecord = XElement.Load(reader.ReadSubtree());
						try
						{
							// Parsing to Int32 and writing value.ToString() stores a normalised
							// number: " 01 " becomes "1", while text such as "yes" throws a
							// FormatException that the catch wraps.
							var value = Convert.ToInt32(xRecord.Value);
							// reader.Name is read after the subtree was loaded; the reader has
							// only moved within the same element, so the name still matches the
							// element that passed the filter.
							switch (reader.Name)
							{
								case "autoPassNumber":
									UpdateConstValue((OracleConnection)connection, NumerationEnabledConstName, value.ToString(), NumerationConstGroup);
									break;
								case "autoPassNumWithYear":
									UpdateConstValue((OracleConnection)connection, NumerationUseYearConstName, value.ToString(), NumerationConstGroup);
									break;
								case "autoPassNumClear":
									UpdateConstValue((OracleConnection)connection, NumerationAutoClearConstName, value.ToString(), NumerationConstGroup);
									break;
							}
						}
						catch (Exception ex)
						{
							// The line and position come from the reader after the record was
							// read, so they point at or past the record, not necessarily at its
							// opening tag.
							var lineInfo = (IXmlLineInfo)reader;
							throw new ImportException(ex, ExportEntityType.BAutoTempPassNumeration.ToString(), xRecord)
							{
								LineNumber = lineInfo.LineNumber,
								LinePosition = lineInfo.LinePosition
							};
						}
					}
				}
			}, token);

			progress.NotifyProgress("Импорт следующих номеров автонумерации пропусков");

			await Task.Run(() =>
			{
				var reader = _importContext.GetEntityReader(ExportEntityType.SCurrentStatePassNumber);
				if (reader == null)
				{
					return;
				}
				using (reader)
				{
					while (reader.Read())
					{
						if (!reader.Name.Equals("currentState"))
						{
							continue;
						}
						var xRecord = XElement.Load(reader.ReadSubtree());
						try
						{
							// passType is an integer cast without a range check; 1, 2 and 4 match
							// a case, while anything else, such as 3 or 0, reaches default and
							// throws.
							var passType = (PassTypeEnum)XmlHelper.GetInt(xRecord, "passType");
							var passNumber = XmlHelper.GetInt(xRecord, "passNumber");

							string sequenceName;
							switch (passType)
							{
								case PassTypeEnum.Const:
									sequenceName = ConstNumerationSequenceName;
									break;
								case PassTypeEnum.Temp:
									sequenceName = TempNumerationSequenceName;
									break;
								case PassTypeEnum.Once:
									sequenceName = OnceNumerationSequenceName;
									break;
								default:
									throw new ArgumentOutOfRangeException(nameof(passType), passType, null);
							}

							// The stored number is passed unchanged; how the sequence is moved to
							// it is decided inside ServicePart.
							_servicePart.UpdateSequenceByNextValue((OracleConnection)connection, sequenceName, passNumber);
						}
						catch (Exception ex)
						{
							var lineInfo = (IXmlLineInfo)reader;
							throw new ImportException(ex, ExportEntityType.SCurrentStatePassNumber.ToString(), xRecord)
							{
								LineNumber = lineInfo.LineNumber,
								LinePosition = lineInfo.LinePosition
							};
						}
					}
				}
			}, token);
		}

		/// <summary>
		/// Upserts one bconsts row keyed by CONST_NAME: an existing row gets the new value and
		/// group, otherwise a row is inserted with a null ID. It runs once per flag element, on the
		/// caller's connection.
		/// </summary>
		private static void UpdateConstValue(OracleConnection connection, string constName, string value, string constGroup)
		{
			// BindByName is needed because each placeholder occurs twice in the statement; with
			// ODP.NET's default positional binding, the three parameters added below would not
			// line up with the six placeholders.
			using (var cmd = new OracleCommand(@"merge into bconsts bc
            using dual
            on(bc.const_name = :pName)
            when matched then
                update set bc.const_value = :pValue, bc.const_group = :pGroup
            when not matched then
                insert
                (ID, CONST_NAME, CONST_VALUE, CONST_GROUP)
                values
                (null, :pName, :pValue, :pGroup)", connection) { BindByName = true })
			{
				cmd.Parameters.Add("pName", OracleDbType.Varchar2, constName, System.Data.ParameterDirection.Input);
				cmd.Parameters.Add("pValue", OracleDbType.Varchar2, value, System.Data.ParameterDirection.Input);
				cmd.Parameters.Add("pGroup", OracleDbType.Varchar2, constGroup, System.Data.ParameterDirection.Input);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Values are single bits 1, 2 and 4; only these exact values are mapped, so a combination
		/// such as Const|Temp (3) is rejected.
		/// </summary>
		private enum PassTypeEnum
		{
			Const = 1 << 0,
			Temp = 1 << 1,
			Once = 1 << 2
		}
	}
}
