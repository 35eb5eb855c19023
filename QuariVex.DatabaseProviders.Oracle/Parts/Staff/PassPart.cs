/*
 * Imports passes and the records stored with them from one export stream, then fills tables that
 * depend on them. ImportPassesAsync reads five kinds of element and sends each to its own table:
 * pass through the PassEntity map, and the others through parameterised SQL. Once the stream ends
 * without error, it updates person block counts and card block flags. UpdateLastPlacesAsync,
 * handed out second, then copies every pass into lastplace.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Staff
{
	public class PassPart : IImportPart
	{
		private readonly IImportContext _importContext;

		/// <summary>
		/// Converters rewrite values before insert. A CARDSTATUS of "7" is stored as 3. A BLOCKEDID
		/// of "0" becomes NULL, and any other value is parsed as an integer, throwing on
		/// non-numeric text.
		/// </summary>
		private static readonly OracleDbEntity PassEntity = new OracleDbEntity(
			"pass",
			"PASS",
			new OracleDbEntity.Field(
				"PASSID",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"ACCESSLEVEL",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"PASSKINDID",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"CARDID",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"PERSONID",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"PINCODE",
				OracleDbType.Varchar2,
				ConvertPinCode),
			new OracleDbEntity.Field(
				"CARDSTATUS",
				OracleDbType.Int32,
				s => s == "7" ? "3" : s),
			new OracleDbEntity.Field(
				"OPERNO",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"ACCEPTPERSON",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"STARTDATE",
				OracleDbType.Date),
			new OracleDbEntity.Field(
				"ENDDATE",
				OracleDbType.Date),
			new OracleDbEntity.Field(
				"VISITGOALID",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"CONFIRMPERSON",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"RETURNREASONID",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"NOAPB",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"ACCEPTDEPID",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"ACCEPTORGID",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"STARTTIME",
				OracleDbType.Date),
			new OracleDbEntity.Field(
				"ENDTIME",
				OracleDbType.Date),
			new OracleDbEntity.Field(
				"RETURNDATE",
				OracleDbType.Date),
			new OracleDbEntity.Field(
				"PASSTYPE",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"CORP_CODE",
				OracleDbType.Varchar2),
			new OracleDbEntity.Field(
				"COMMENT",
				"PS_COMMENT",
				OracleDbType.Varchar2),
			new OracleDbEntity.Field(
				"BLOCKEDID",
				OracleDbType.Int32,
				s => s != "0" ? (object)int.Parse(s) : DBNull.Value),
			new OracleDbEntity.Field(
				"BLOCKEDDATE",
				OracleDbType.Date),
			new OracleDbEntity.Field(
				"PASS_NUMBER",
				OracleDbType.Varchar2),
			new OracleDbEntity.Field(
				"ALTERDATE",
				OracleDbType.Date),
			new OracleDbEntity.Field(
				"CREATEDATE",
				OracleDbType.Date),
			new OracleDbEntity.Field(
				"opsGroupId",
				"PASS_OPSGROUP_ID",
				OracleDbType.Int32),
			new OracleDbEntity.Field(
				"identificationType",
				"PASS_OPSGROUP_IDENTIFICATION",
				OracleDbType.Int32));

		public PassPart(IImportContext importContext)
		{
			_importContext = importContext;
		}

		/// <summary>
		/// Returns DBNull for null or empty input, and otherwise at most the first four characters:
		/// "123456" gives "1234", and "12" stays "12".
		/// </summary>
		private static object ConvertPinCode(string pinCode)
		{
			if (string.IsNullOrEmpty(pinCode))
				return DBNull.Value;

			return pinCode.Substring(0, Math.Min(pinCode.Length, 4));
		}

		public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
		{
			yield return ("ImportPasses", ImportPassesAsync);
			yield return ("UpdateLastPlaces", UpdateLastPlacesAsync);
		}

		private static async Task UpdateLastPlacesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
		{
			progress.NotifyProgress("Заполнение таблицы местоположения персон");

			await Task.Run(() =>
			{
				// Nothing clears lastplace first, so each run inserts one row for every PASS row
				// present at that time.
				using (var command = new OracleCommand(@"insert into lastplace
  (PASSID, PASSTYPE)
  SELECT PASSID, PASSTYPE FROM PASS", (OracleConnection)connection))
				{
					command.ExecuteNonQuery();
				}
			}, token);
		}

		private async Task ImportPassesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
		{
			progress.NotifyProgress("Импорт пропусков");

			await Task.Run(() =>
				{
					using (var reader = _importContext.GetEntityReader(ExportEntityType.Pass))
					{
						while (reader.Read())
						{
							// Only these five element names are handled; everything else the
							// reader visits is skipped.
							if (
								reader.Name != "pass" && 
								reader.Name != "profilePass" && 
								reader.Name != "card" &&
								reader.Name != "updateCard" &&
								reader.Name != "emptyAccessLevel")
								continue;
							var element = XElement.Load(reader.ReadSubtree());

							try
							{
								// After XElement.Load has read the subtree, the reader still sits
								// on a node with the element's name, which is what this switch
								// tests.
								switch (reader.Name)
								{
									case "pass":
										PassEntity.Insert((OracleConnection)connection, element);
										break;

									case "profilePass":
										// BindByName matters here: the parameters are added in a
										// different order from the placeholders, and positional
										// binding would swap the profile and pass ids.
										// PS_CHECKTYPE is always -1 for rows from this path.
										using (var command = new OracleCommand(@"INSERT INTO PROFILE_PASS (PS_PROFID, PS_PASSID, PS_CHECKTYPE) VALUES (:pProfileId, :pPassId, -1)", (OracleConnection)connection) { BindByName = true })
										{
											command.Parameters.Add(
												"pPassId",
												OracleDbType.Int32,
												element.GetInt("passId"),
												ParameterDirection.Input);
											command.Parameters.Add(
												"pProfileId",
												OracleDbType.Int32,
												element.GetInt("profileId"),
												ParameterDirection.Input);
										
											command.ExecuteNonQuery();
										}
										break;

									case "card":
										using (var command = new OracleCommand(@"INSERT INTO CARD (CARDID, FULLCARDCODE, CARDDOMAIN, CARDABBR, CARDSTATUS)
VALUES (:pId, :pCardNo, :pDomain, :pAbbr, :pStatus)", (OracleConnection)connection) { BindByName = true })
										{
											command.Parameters.Add(
												"pId",
												OracleDbType.Int32,
												element.GetInt("id"),
												ParameterDirection.Input);
											command.Parameters.Add(
												"pCardNo",
												OracleDbType.Varchar2,
												element.GetString("cardNo"),
												ParameterDirection.Input);
											command.Parameters.Add(
												"pDomain",
												OracleDbType.Int32,
												element.GetInt("domain"),
												ParameterDirection.Input);
											command.Parameters.Add(
												"pAbbr",
												OracleDbType.Varchar2,
												element.GetString("abbr"),
												ParameterDirection.Input);
											command.Parameters.Add(
												"pStatus",
												OracleDbType.Int32,
												element.GetInt("status"),
												ParameterDirection.Input);

											command.ExecuteNonQuery();
										}
										break;

									case "updateCard":
										// Turns the numeric card number into upper-case hex
										// left-padded to 12 digits, so 255 becomes "0000000000FF".
										// Hex longer than 12 digits is kept whole, not cut.
										var cardNo = element.GetLong("cardNumber").ToString("X").PadLeft(12, '0');

										using (var command = new OracleCommand(@"UPDATE CARD SET FULLCARDCODE = :cardNo WHERE CARDID = :id", (OracleConnection)connection) { BindByName = true })
										{
											command.Parameters.Add("cardNo", OracleDbType.Varchar2, cardNo, ParameterDirection.Input);
											command.Parameters.Add("id", OracleDbType.Int32, element.GetInt("cardId"), ParameterDirection.Input);

											command.ExecuteNonQuery();
										}
										break;

									case "emptyAccessLevel":
										// Inserts a level with only an id and a name.
										// ImportAccessLevels deletes all ACCLNAME rows, so running
										// it after this step would remove these rows.
										using (var command = new OracleCommand(@"INSERT INTO ACCLNAME(ACCESSLEVEL, ACCESSLEVELNAME) VALUES (:pId, :pName)", (OracleConnection)connection) { BindByName = true })
										{
											command.Parameters.Add("pId", OracleDbType.Int32, element.GetInt("id"), ParameterDirection.Input);
											command.Parameters.Add("pName", OracleDbType.Varchar2, element.GetString("name"), ParameterDirection.Input);

											command.ExecuteNonQuery();
										}
										break;
								}
							}
							catch (Exception exception)
							{
								var lineInfo = (IXmlLineInfo)reader;
								// Failures carry the Pass entity name whatever the element kind,
								// plus the element and the reader position.
								throw new ImportException(exception, ExportEntityType.Pass.ToString(), element)
								{
									LineNumber = lineInfo.LineNumber,
									LinePosition = lineInfo.LinePosition
								};
							}
						}
					}

					// Runs only when every element was imported, since any exception leaves the
					// lambda before this call.
					UpdatePassLockRelatedData((OracleConnection) connection, progress);
				}
				, token);
		}

		private static void UpdatePassLockRelatedData(OracleConnection connection, IProgressObserver progress)
		{
			progress.NotifyProgress("Обновление счётчиков заблокированных пропусков");

			// Sets blockedcount to the number of a person's passes whose BLOCKEDID is non-zero. A
			// BLOCKEDID stored as NULL from "0" fails the <> 0 test and is not counted. A person
			// with three passes, two of them blocked, gets 2, and persons with no blocked pass
			// keep their current value.
			using (OracleCommand command = new OracleCommand(@"MERGE INTO person p
USING (select personid, count(1) as cnt
         from pass
        where pass.blockedid <> 0
        group by personid) ps
ON (p.personid = ps.personid)
WHEN MATCHED THEN
  UPDATE SET p.blockedcount = ps.cnt", connection))
			{
				command.ExecuteNonQuery();
			}

			progress.NotifyProgress("Обновление блокировок карт доступа");

			// Flags each card behind a blocked pass with CARDSTATUS 1 or 2; no card is set back to
			// 0 here.
			using (
				OracleCommand command = new OracleCommand(
					@"update card
   set BLOCKED = 1
 where cardid in (select cardid
                    from pass
                   where PASS.BLOCKEDID <> 0
                     and PASS.CARDSTATUS in (1, 2))", connection)
				)
			{
				command.ExecuteNonQuery();
			}
		}
	}
}
