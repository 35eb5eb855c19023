using System;

namespace QuariVex.Tests.Postgres
{
    /// <summary>
    /// The sample export imported once, through the program's Importer, into a fresh database from
    /// the shipped schema. Before the import the database gets the reference rows that the target
    /// system has and the schema does not seed (for the made-up codes of the sample), one message
    /// profile of the exported priority 15 and one constant of an exported name.
    /// </summary>
    public sealed class PostgresImportFixture : IDisposable
    {
        /// <summary>Reference rows the sample's steps look up; the schema stays plain.</summary>
        public const string ReferenceRows = @"
insert into driver.message_types (driver_type_id, device_type_id, code, text)
  values (256, 31, 1010, 'Проход по карте'), (512, 11, 101, 'Взятие на охрану'), (512, 10, 303, 'Тревога шлейфа');
insert into driver.action_types (action_type_id, driver_type_id, device_type_id, code)
  values (1, 512, 12, 205), (2, 512, 11, 306);
insert into driver.device_group_types (driver_type_id, code) values (512, 1);
insert into operator.privileges (privilege_group_id, privilege_id, priority) values (1, 1, 0), (2, 3, 0);
insert into staff.personfname (id, fldstrid, fldname) values (1, 'ADDFLD1', 'Поле 1'), (2, 'ADDFLD2', 'Поле 2');";

        public readonly TestDatabase Db;

        public PostgresImportFixture()
        {
            Db = new TestDatabase();
            try
            {
                Db.Execute(Db.Name, ReferenceRows + @"
insert into driver.message_profiles (priority, name, font_color, back_color, sound_repeat, message_kind)
  values (15, 'Сообщение', 0, 0, 0, 1);
insert into common.bconsts (name, value, constant_group) values ('ADSUPPORRTED', '0', 'OLD');");
                Db.Import(TestDatabase.SampleExport);
                if (Db.Failure != null || !Db.Ended)
                    throw new InvalidOperationException("The import failed: " + Db.Failure);
            }
            catch
            {
                Db.Dispose();
                throw;
            }
        }

        /// <summary>The first row's columns, joined by '|' (a null column is left out).</summary>
        public string Row(string columns, string from) => Convert.ToString(Db.Scalar($"select concat_ws('|', {columns}) from {from} limit 1"));

        /// <summary>One text per row, sorted by code point, joined by ';'.</summary>
        public string List(string select, string from) => Convert.ToString(Db.Scalar($"select string_agg(v, ';' order by v) from (select ({select})::text collate \"C\" as v from {from}) q"));

        public void Dispose() => Db.Dispose();
    }
}
