/*
 * Imports pass auto-numbering settings and current counters. The first step reads the
 * AutoPassNumSetting section and upserts each of three flags into common.bconsts under the COMMON
 * group. The second step reads PassNumerationState and, by pass type, hands the stored number to
 * ServicePart for one of three sequences. Either step ends without writes when its reader is null,
 * and any failure is wrapped in ImportException with the element and the reader's position.
 */
using Npgsql;
using NpgsqlTypes;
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
	public class PassNumerationSettingsPart : IImportPart
	{
		#region main

		private readonly IImportContext _importContext;
		/// <summary>
		/// Supplied by the caller; only its sequence update is used here.
		/// </summary>
		private readonly ServicePart _servicePart;

		public PassNumerationSettingsPart(IImportContext importContext,
			ServicePart servicePart)
		{
			this._importContext = importContext;
			this._servicePart = servicePart;
		}

		public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
		{
			yield return ("ImportPassNumerationSettings",
				ImportPassNumerationAsync);
		}

		#endregion

		#region constants

		/// <summary>
		/// Names of the bconsts rows that UpdateConstValue writes; the switch below maps each
		/// accepted element name to one of them.
		/// </summary>
		private const string NumerationEnabledConstName = "AUTO_PASS_NUMBER";
		private const string NumerationAutoClearConstName = "AUTO_PASS_NUM_CLEAR";
		private const string NumerationUseYearConstName = "AUTO_PASS_NUM_WITHYEAR";
		private const string NumerationConstGroup = "COMMON";

		private const string ConstNumerationSequenceName = "staff.sq_pass_num_const";
		private const string OnceNumerationSequenceName = "staff.sq_pass_num_once";
		private const string TempNumerationSequenceName = "staff.sq_pass_num_temp";

		#endregion

		#region pass numeration

		private async Task ImportPassNumerationAsync(DbConnection connection,
			IProgressObserver progress,
			CancellationToken token)
		{
			progress.NotifyProgress("Импорт настроек автонумерации пропусков");
			await Task.Run(() =>
			{
				using (var reader = this._importContext.GetEntityReader(ExportEntityType.AutoPassNumSetting))
				{
					// A null reader ends this step without writes; the counter step below still
					// runs.
					if (reader == null)
					{
						return;
					}

					while (reader.Read())
					{
						if (!reader.Name.Equals("autoPassNumber") &&
							!reader.Name.Equals("autoPassNumWithYear") &&
							!reader.Name.Equals("autoPassNumClear"))
						{
							continue;
						}

						var element = XElement.Load(reader.ReadSubtree());
						try
						{
							// The text is parsed and printed again, so the stored value is a plain
							// integer, e.g. " 07 " becomes "7"; text that is not an integer throws
							// and is wrapped below.
							var value = Convert.ToInt32(element.Value);
							switch (reader.Name)
							{
								case "autoPassNumber":
									UpdateConstValue((NpgsqlConnection)connection,
										NumerationEnabledConstName,
										value.ToString(),
										NumerationConstGroup);
									break;
								case "autoPassNumWithYear":
									UpdateConstValue((NpgsqlConnection)connection,
										NumerationUseYearConstName,
										value.ToString(),
										NumerationConstGroup);
									break;
								case "autoPassNumClear":
									UpdateConstValue((NpgsqlConnection)connection,
										NumerationAutoClearConstName,
										value.ToString(),
										NumerationConstGroup);
									break;
							}
						}
						catch (Exception e)
						{
							var li = (IXmlLineInfo)reader;
							throw new ImportException(e, ExportEntityType.AutoPassNumSetting.ToString(),
								element)
							{
								LineNumber = li.LineNumber,
								LinePosition = li.LinePosition
							};
						}
					}
				}
			}, token);

			progress.NotifyProgress("Импорт следующих номеров автонумерации пропусков");
			await Task.Run(() =>
			{
				using (var reader = this._importContext.GetEntityReader(ExportEntityType.PassNumerationState))
				{
					if (reader == null)
					{
						return;
					}

					while (reader.Read())
					{
						if (!reader.Name.Equals("currentState"))
						{
							continue;
						}

						var element = XElement.Load(reader.ReadSubtree());
						try
						{
							// passType 1, 2 and 4 select the const, temp and once sequences; any
							// other number, e.g. 3, throws ArgumentOutOfRangeException, which the
							// catch turns into an ImportException.
							var passType = (PassTypeEnum)XmlHelper.GetInt(element, "passType");
							var passNumber = XmlHelper.GetInt(element, "passNumber");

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

							// passNumber is passed on unchanged; ServicePart decides how the
							// sequence is moved.
							_servicePart.UpdateSequenceByNextValue((NpgsqlConnection)connection,
								sequenceName, passNumber);
						}
						catch (Exception e)
						{
							var li = (IXmlLineInfo)reader;
							throw new ImportException(e, ExportEntityType.PassNumerationState.ToString(),
								element)
							{
								LineNumber = li.LineNumber,
								LinePosition = li.LinePosition
							};
						}
					}
				}
			}, token);
		}

		#region helper methods

		/// <summary>
		/// These codes must match the passType numbers in the export, since the switch above
		/// accepts only these three.
		/// </summary>
		private enum PassTypeEnum
		{
			Const = 1,
			Temp = 2,
			Once = 4
		};

		/// <summary>
		/// Upserts one constant: a new name is inserted, and an existing name keeps its row but
		/// takes the new value and group, e.g. AUTO_PASS_NUMBER with value 1 ends as "1" in COMMON
		/// either way.
		/// </summary>
		private static void UpdateConstValue(NpgsqlConnection connection,
			string constName,
			string value,
			string constGroup)
		{
			using (var cmd = new NpgsqlCommand(
				@"insert into common.bconsts
  (name, value, constant_group)
values
  (:pName, :pValue, :pGroup) on conflict
  (name) do update set value = excluded.value, constant_group = excluded.constant_group", connection))
			{
				cmd.Parameters.AddWithValue("pName", NpgsqlDbType.Varchar, constName);
				cmd.Parameters.AddWithValue("pValue", NpgsqlDbType.Varchar, value);
				cmd.Parameters.AddWithValue("pGroup", NpgsqlDbType.Varchar, constGroup);
				cmd.ExecuteNonQuery();
			}
		}

		#endregion

		#endregion
	}
}
