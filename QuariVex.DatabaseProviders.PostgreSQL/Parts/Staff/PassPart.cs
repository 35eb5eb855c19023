/*
 * Imports passes and the records tied to them into the staff schema, then derives blocking data
 * from the result. ImportPassesAsync reads one XML stream that mixes five element kinds (pass,
 * profilePass, card, updateCard and emptyAccessLevel) and writes each to its own table in document
 * order. Because of that order, a card update takes effect only on a card inserted earlier or
 * already present. After the stream ends, UpdatePassLockRelatedData recounts blocked passes per
 * person and marks cards as blocked. UpdateLastPlacesAsync is a separate operation that seeds
 * staff.person_locations from the pass ids present when it runs.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Npgsql;
using NpgsqlTypes;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Staff
    {
    public class PassPart : IImportPart
        {
        private readonly IImportContext _importContext;

        public PassPart(IImportContext importContext)
            {
            _importContext = importContext;
            }

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
            {
            yield return ("ImportPasses", ImportPassesAsync);
            yield return ("UpdateLastPlaces", UpdateLastPlacesAsync);
            }

        /// <summary>
        /// Maps pass elements to staff.pass columns. Three fields carry converters, for the PIN,
        /// the card status and the blocking id, and the rest are bound with their declared types. A
        /// CARDSTATUS of 7 is stored as 3 and any other status is kept, so 2 stays 2. A BLOCKEDID
        /// of "0" becomes NULL, while "5" is stored as 5.
        /// </summary>
        private static readonly PostgresDbEntity PassEntity = new PostgresDbEntity(
            "pass",
            "staff.pass",
            new PostgresDbEntity.Field("PASSID", "passid", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("ACCESSLEVEL", "accesslevel", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("PASSKINDID", "passkindid", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("CARDID", "cardid", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("PERSONID", "personid", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("PINCODE", "pincode", NpgsqlDbType.Varchar, ConvertPinCode),
            new PostgresDbEntity.Field("CARDSTATUS", "cardstatus", NpgsqlDbType.Integer, s => int.Parse(s) == 7 ? 3 : int.Parse(s)),
            new PostgresDbEntity.Field("OPERNO", "operno", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("ACCEPTPERSON", "acceptperson", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("STARTDATE", "startdate", NpgsqlDbType.TimestampTz),
            new PostgresDbEntity.Field("ENDDATE", "enddate", NpgsqlDbType.TimestampTz),
            new PostgresDbEntity.Field("VISITGOALID", "visitgoalid", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("CONFIRMPERSON", "confirmperson", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("RETURNREASONID", "returnreasonid", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("NOAPB", "noapb", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("ACCEPTDEPID", "acceptdepid", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("ACCEPTORGID", "acceptorgid", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("STARTTIME", "starttime", NpgsqlDbType.TimestampTz),
            new PostgresDbEntity.Field("ENDTIME", "endtime", NpgsqlDbType.TimestampTz),
            new PostgresDbEntity.Field("RETURNDATE", "returndate", NpgsqlDbType.TimestampTz),
            new PostgresDbEntity.Field("PASSTYPE", "passtype", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("CORP_CODE", "corp_code", NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("COMMENT", "ps_comment", NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("BLOCKEDID", "blockedid", NpgsqlDbType.Integer, s => s != "0" ? (object)int.Parse(s) : DBNull.Value),
            new PostgresDbEntity.Field("BLOCKEDDATE", "blockeddate", NpgsqlDbType.TimestampTz),
            new PostgresDbEntity.Field("PASS_NUMBER", "pass_number", NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ALTERDATE", "alterdate", NpgsqlDbType.TimestampTz),
            new PostgresDbEntity.Field("CREATEDATE", "createdate", NpgsqlDbType.TimestampTz),
            new PostgresDbEntity.Field("opsGroupId", "pass_opsgroup_id", NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("identificationType", "pass_opsgroup_identification", NpgsqlDbType.Integer));

        /// <summary>
        /// Keeps at most the first four characters: "123456" becomes "1234", "12" stays "12", and a
        /// null or empty PIN is stored as NULL.
        /// </summary>
        private static object ConvertPinCode(string pinCode)
            {
            if (string.IsNullOrEmpty(pinCode))
                {
                return DBNull.Value;
                }

            return (pinCode.Substring(0, Math.Min(pinCode.Length, 4)));
            }

        /// <summary>
        /// Inserts one staff.person_locations row per pass currently in staff.pass and sets only
        /// pass_id, so other columns take their defaults. The query does no duplicate check, so a
        /// second run inserts every pass again.
        /// </summary>
        private static async Task UpdateLastPlacesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
            {
            progress.NotifyProgress("Заполнение таблицы местоположения персон");

            await Task.Run(() =>
                {
                    using (var lastPlacesCommand = new NpgsqlCommand(@"insert into staff.person_locations
  (pass_id)
  select passid from staff.pass",
                        (NpgsqlConnection)connection))
                        {
                        lastPlacesCommand.ExecuteNonQuery();
                        }
                }, token);
            }

        /// <summary>
        /// Runs each element's command as soon as the element is read, with nothing batched. An
        /// error therefore stops the import at that element, after the commands for earlier
        /// elements have already run.
        /// </summary>
        private async Task ImportPassesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
            {
            progress.NotifyProgress("Импорт пропусков");

            await Task.Run(() =>
                {
                    using (var xmlReader = _importContext.GetEntityReader(ExportEntityType.Pass))
                        {
                        while (xmlReader.Read())
                            {
                            // Any other node, including wrapper elements and text, is skipped
                            // before anything is loaded.
                            if (xmlReader.Name != "pass" 
                                && xmlReader.Name != "profilePass" 
                                && xmlReader.Name != "card"
                                && xmlReader.Name != "updateCard"
                                && xmlReader.Name != "emptyAccessLevel")
                                    continue;
                            
                            // After the subtree is loaded, the outer reader rests on the element's
                            // end tag, or on the element itself if it is empty. Both carry the
                            // same Name, so the switch below still sees the right kind.
                            var xml = XElement.Load(xmlReader.ReadSubtree());

                            try
                                {
                                switch (xmlReader.Name)
                                    {
                                    case "pass":
                                        // Only pass elements go through PassEntity, so its
                                        // converters apply to them alone; the other kinds bind
                                        // their values directly.
                                        PassEntity.Insert((NpgsqlConnection) connection, xml);
                                        break;
                                    // Links a pass to a staff profile with check_type fixed at -1.
                                    case "profilePass":
                                        using (var profilePassCommand = new NpgsqlCommand(
                                            "insert into staff.profile_passes (staff_profile_id, pass_id, check_type) VALUES (:pProfileId, :pPassId, -1)",
                                            (NpgsqlConnection) connection))
                                            {
                                            // The parameters are named, so the order in which they
                                            // are added need not follow the SQL.
                                            profilePassCommand.Parameters.AddWithValue("pPassId", NpgsqlDbType.Integer,
                                                XmlHelper.GetInt(xml, "passId"));
                                            profilePassCommand.Parameters.AddWithValue("pProfileId",
                                                NpgsqlDbType.Integer, XmlHelper.GetInt(xml, "profileId"));

                                            profilePassCommand.ExecuteNonQuery();
                                            }

                                        break;
                                    // Unlike CardPart's mapping, cardNo is bound exactly as read,
                                    // with no hex conversion or padding.
                                    case "card":
                                        using (var addCardCommand = new NpgsqlCommand(
                                            @"insert into staff.card (cardid, fullcardcode, carddomain, cardabbr, cardstatus)
values (:pId, :pCardNo, :pDomain, :pAbbr, :pStatus)",
                                            (NpgsqlConnection) connection))
                                            {
                                            addCardCommand.Parameters.AddWithValue("pId", NpgsqlDbType.Integer,
                                                XmlHelper.GetInt(xml, "id"));
                                            addCardCommand.Parameters.AddWithValue("pCardNo", NpgsqlDbType.Varchar,
                                                XmlHelper.GetString(xml, "cardNo"));
                                            addCardCommand.Parameters.AddWithValue("pDomain", NpgsqlDbType.Integer,
                                                XmlHelper.GetInt(xml, "domain"));
                                            addCardCommand.Parameters.AddWithValue("pAbbr", NpgsqlDbType.Varchar,
                                                XmlHelper.GetString(xml, "abbr"));
                                            addCardCommand.Parameters.AddWithValue("pStatus", NpgsqlDbType.Integer,
                                                XmlHelper.GetInt(xml, "status"));

                                            addCardCommand.ExecuteNonQuery();
                                            }

                                        break;
                                    case "updateCard":
                                        // Uses the same conversion as CardPart, from a decimal
                                        // number to upper-case hex padded to 12 characters, so
                                        // 4096 gives 000000001000.
                                        string cardNumber =
                                            XmlHelper.GetLong(xml, "cardNumber").ToString("X").PadLeft(12, '0');

                                        using (var updateCardNumberCommand =
                                            new NpgsqlCommand(
                                                "update staff.card set fullcardcode = :cardNo where cardid = :id",
                                                (NpgsqlConnection) connection))
                                            {
                                            updateCardNumberCommand.Parameters.AddWithValue("cardNo",
                                                NpgsqlDbType.Varchar, cardNumber);
                                            updateCardNumberCommand.Parameters.AddWithValue("id",
                                                NpgsqlDbType.Integer, XmlHelper.GetInt(xml, "cardId"));

                                            // Matches by cardid; if no card has that id, the
                                            // update affects nothing and raises no error.
                                            updateCardNumberCommand.ExecuteNonQuery();
                                            }

                                        break;
                                    case "emptyAccessLevel":
                                        // Adds a level with only its id and name.
                                        using (var addAccessLevelCommand = new NpgsqlCommand(
                                            "insert into staff.acclname(accesslevel, accesslevelname) values (:pId, :pName)",
                                            (NpgsqlConnection) connection))
                                            {
                                            addAccessLevelCommand.Parameters.AddWithValue("pId", NpgsqlDbType.Integer,
                                                XmlHelper.GetInt(xml, "id"));
                                            addAccessLevelCommand.Parameters.AddWithValue("pName", NpgsqlDbType.Varchar,
                                                XmlHelper.GetString(xml, "name"));

                                            addAccessLevelCommand.ExecuteNonQuery();
                                            }

                                        break;
                                    }
                                }
                            catch (Exception e)
                                {
                                // Every failure, whatever the element kind, is reported under the
                                // Pass entity type, with the element and the position of its end
                                // tag.
                                var lineInfo = (IXmlLineInfo) xmlReader;
                                throw new ImportException(e, ExportEntityType.Pass.ToString(), xml)
                                    {LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition};
                                }
                            }
                        }

                    // Runs only after the whole stream has been imported, on the same worker
                    // thread, so the recount covers every pass inserted above.
                    UpdatePassLockRelatedData((NpgsqlConnection) connection, progress);
                }, token);
            }

        /// <summary>
        /// Recomputes two derived values from staff.pass. Both updates only set values and never
        /// reset rows that no longer qualify.
        /// </summary>
        private static void UpdatePassLockRelatedData(NpgsqlConnection connection, IProgressObserver progress)
            {
            progress.NotifyProgress("Обновление счётчиков заблокированных пропусков");
            // Sets each person's blockedcount to the number of their passes with a non-zero
            // blockedid. Imported zero ids become NULL, and NULL <> 0 is not true, so only real
            // blockings count. People with no blocked pass are absent from pass_info and keep
            // their old count.
            using (var updateLockCountsCommand = new NpgsqlCommand(
                @"update staff.person
   set blockedcount = pass_info.cnt from (select ps.personid,
                                                 count(1) as cnt
                                            from staff.pass ps
                                           where ps.blockedid <> 0
                                           group by ps.personid) as pass_info
 where staff.person.personid = pass_info.personid", connection))
                {
                updateLockCountsCommand.ExecuteNonQuery();
                }

            progress.NotifyProgress("Обновление блокировок карт доступа");
            // Marks a card as blocked when any blocked pass uses it with card status 1 or 2; cards
            // whose blocked passes have other statuses are left as they are.
            using (var updateCardBlockingsCommand = new NpgsqlCommand(
                @"update staff.card
   set blocked = 1
 where cardid in (select p.cardid
                    from staff.pass p
                   where p.blockedid <> 0
                     and p.cardstatus in (1, 2))", connection))
                {
                updateCardBlockingsCommand.ExecuteNonQuery();
                }

            }
        }
    }
