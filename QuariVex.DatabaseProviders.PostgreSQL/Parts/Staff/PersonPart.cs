/*
 * Streams person elements into staff.person through a declarative field mapping, then moves the
 * staff.gtableno sequence past the highest numeric table number just imported. Each person element
 * is handed whole to the mapping, which binds the listed columns; the COMMENTS field is truncated
 * to 255 characters on the way in. The sequence step runs only after every insert has finished,
 * because it reads the freshly loaded table. It delegates the sequence change to ServicePart.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Npgsql;
using VersionConverter.Common;
using EntityType = VersionConverter.Common.ExportEntityType;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Staff
{
    /// <summary>
    /// Персоны
    /// </summary>
    public class PersonPart : IImportPart
    {
        /// <summary>
        /// Supplies the XML reader for exported persons.
        /// </summary>
        private readonly IImportContext _importContext;
        /// <summary>
        /// Used only after the insert loop, to move the gtableno sequence.
        /// </summary>
        private readonly ServicePart _servicePart;
        /// <summary>
        /// Сущность персоны
        /// </summary>
        private static readonly PostgresDbEntity PersonEntity = new PostgresDbEntity(
            // тип выгружаемой сущности (в аттрибуте xml-элемента)
            "person",
            // таблица
            "staff.person",
            // поля
            new PostgresDbEntity.Field("PERSONID", "personid", NpgsqlTypes.NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("PERSONCATID", "personcatid", NpgsqlTypes.NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("NAME", "name", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("FIRSTNAME", "firstname", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("SECONDNAME", "secondname", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("TABLENO", "tableno", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("AUTOTABLENO", "autotableno", NpgsqlTypes.NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("CORP_CODE", "corp_code", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("PHOTO", "photo", NpgsqlTypes.NpgsqlDbType.Bytea),
            new PostgresDbEntity.Field("COMMENTS", "comments", NpgsqlTypes.NpgsqlDbType.Varchar, s => s.Substring(0, Math.Min(s.Length, 255))),
            new PostgresDbEntity.Field("PHONE", "phone", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("POSTID", "postid", NpgsqlTypes.NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("UP_NAME", "up_name", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("UP_FIRSTNAME", "up_firstname", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("UP_SECONDNAME", "up_secondname", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("UP_TABLENO", "up_tableno", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("DOCTYPEID", "doctypeid", NpgsqlTypes.NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("DOCSER", "docser", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("DOCNO", "docno", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("DOCISSUEDATE", "docissuedate", NpgsqlTypes.NpgsqlDbType.Timestamp),
            new PostgresDbEntity.Field("DOCISSUEORGANID", "docissueorganid", NpgsqlTypes.NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("BIRTHDATE", "birthdate", NpgsqlTypes.NpgsqlDbType.Timestamp),
            new PostgresDbEntity.Field("BIRTHPLACE", "birthplace", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDRESS", "address", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("SITIZENSHIPID", "sitizenshipid", NpgsqlTypes.NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("SEX", "sex", NpgsqlTypes.NpgsqlDbType.Smallint),
            new PostgresDbEntity.Field("PRIORITY", "priority", NpgsqlTypes.NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("DEPID", "depid", NpgsqlTypes.NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("CREATEDATE", "createdate", NpgsqlTypes.NpgsqlDbType.TimestampTz),
            new PostgresDbEntity.Field("CANCONFIRMREQUESTS", "canconfirmrequests", NpgsqlTypes.NpgsqlDbType.Integer),
            new PostgresDbEntity.Field("ADDFLD1", "addfld1", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD2", "addfld2", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD3", "addfld3", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD4", "addfld4", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD5", "addfld5", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD6", "addfld6", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD7", "addfld7", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD8", "addfld8", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD9", "addfld9", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD10", "addfld10", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD11", "addfld11", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD12", "addfld12", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD13", "addfld13", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD14", "addfld14", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD15", "addfld15", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD16", "addfld16", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD17", "addfld17", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD18", "addfld18", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD19", "addfld19", NpgsqlTypes.NpgsqlDbType.Varchar),
            new PostgresDbEntity.Field("ADDFLD20", "addfld20", NpgsqlTypes.NpgsqlDbType.Varchar)
            );
        /// <param name="importContext">Контекст импорта</param>
        /// <param name="servicePart">Сервис</param>
        public PersonPart(IImportContext importContext, ServicePart servicePart)
        {
            _importContext = importContext;
            _servicePart = servicePart;
        }

        /// <inheritdoc />
        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            // The operation name is the key under which the import runner finds this handler.
            yield return ("ImportPersons", ImportPersonsAsync);
        }

        /// <summary>
        /// Загрузка персон
        /// </summary>
        private async Task ImportPersonsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт персон");
            // The insert loop is synchronous, so it runs on a pool thread; the sequence step below
            // runs after it, using Npgsql's async calls.
            await Task.Run(() =>
            {
                using (var reader = _importContext.GetEntityReader(EntityType.Person))
                    while (reader.Read())
                    {
                        // Only person elements are loaded; the root, whitespace and other nodes
                        // are skipped.
                        if (!reader.Name.Equals("person")) continue;
                        var element = XElement.Load(reader.ReadSubtree());
                        try
                        {
                            // Builds and runs the insert from PersonEntity's field list. COMMENTS
                            // passes through its lambda, which keeps Math.Min(length, 255)
                            // characters, so a 300-character comment is stored as its first 255.
                            PersonEntity.Insert((NpgsqlConnection) connection, element);
                        }
                        catch (Exception e)
                        {
                            // The position comes from the outer reader, which at this point sits
                            // at or just past the failing element.
                            var li = (IXmlLineInfo) reader;
                            // Wraps the failure with the entity name and element; persons already
                            // inserted stay inserted.
                            throw new ImportException(e, EntityType.Person.ToString(), element)
                            {
                                LineNumber = li.LineNumber,
                                LinePosition = li.LinePosition
                            };
                        }
                    }
            }, token);

            // Актуализация gtableno по максимальному значению в таблице стаф.персон
            progress.NotifyProgress("Актуализация значения последовательности для генерации табельного номера персоны");
            // A row counts only when tableno is non-empty and, left-padded with zeros to 20
            // characters, equals the zero-padded result of staff.get_first_number_from_string for
            // it. For example, '123' pads to seventeen zeros followed by 123. Rows that pass are
            // cast to bigint and the maximum is taken.
            using (var maxTableNoCmd = new NpgsqlCommand(
                "select max(cast(tableno as bigint))\r\n  from staff.person\r\n  where lpad(tableno,20,'0')=lpad(staff.get_first_number_from_string(tableno)::varchar,20,'0') and tableno <>''",
                (NpgsqlConnection) connection))
            using (var lastTableNoCmd =
                new NpgsqlCommand("select last_value from staff.gtableno", (NpgsqlConnection) connection))
            {
                // Max over no qualifying rows is SQL NULL, which arrives here as DBNull.Value.
                var maxTableNo = await maxTableNoCmd.ExecuteScalarAsync(token);
                // The sequence's current last_value, compared against the table maximum below.
                var lastTableNo = await lastTableNoCmd.ExecuteScalarAsync(token);

                // No numeric table numbers were found, so the sequence is left as it is.
                if (maxTableNo == null || maxTableNo == DBNull.Value)
                    return;

                // Both scalars are bigint on the database side, so they unbox to long.
                var currentValue = (long) maxTableNo;
                // The sequence is already at or above the highest table number. For example, with
                // a maximum of 150 and last_value 200, nothing changes.
                if (currentValue <= (long) lastTableNo) return;

                // With a maximum of 150 and last_value 100, the value 151 is handed over as the
                // sequence's next value, one above the highest existing number.
                currentValue += 1;
                _servicePart.UpdateSequenceByNextValue((NpgsqlConnection) connection, "staff.gtableno", currentValue);
            }
        }
    }
}
