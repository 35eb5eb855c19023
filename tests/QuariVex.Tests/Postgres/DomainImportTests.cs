/*
 * Checks the PostgreSQL database left by one import of the sample export. PostgresImportFixture
 * runs that import, and IClassFixture shares the fixture across every test here, so the import
 * happens once for all of them. Because new ids are generated, queries join through names instead
 * of comparing ids. Row joins the columns of one row with '|', List joins the values of one column
 * across rows with ';', and Db.Count counts the matching rows. Each test covers one domain and
 * only reads, so the tests do not depend on each other's order.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace QuariVex.Tests.Postgres
{
    /// <summary>
    /// The rows of the sample export, one domain per test, after one import through the program
    /// (see <see cref="PostgresImportFixture"/>). Device, role and script ids are new, so rows are
    /// checked through the names they refer to.
    /// </summary>
    public class DomainImportTests : IClassFixture<PostgresImportFixture>
    {
        private readonly PostgresImportFixture _f;

        public DomainImportTests(PostgresImportFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public void ImportRunsThePreparerStepsInOrderThenTheProviderStepsAnnouncingEach()
        {
            var db = _f.Db;
            // 31 preparer steps plus 46 provider steps, and every announced step must also have
            // been recorded in Steps.
            Assert.Equal(31 + 46, db.AnnouncedSteps);
            Assert.Equal(db.AnnouncedSteps, db.Steps.Count);
            // The first 32 recorded steps, each cut at its first ':' with "Preparer" removed; an
            // entry without ':' such as "(без сообщений)" passes through whole. The list runs past
            // the 31 preparer steps into the provider's.
            Assert.Equal(new[]
            {
                "Host", "Card", "DictionaryValue", "OrganizationStructure", "DictionaryValue", "Person", "AccessLevel", "Driver",
                "Pass", "AccessLevelStructure", "MapContent", "Map", "MapDevice", "MapPolygon", "OperatorProfile", "Operator",
                "OperatorProfilePrivileges", "Operator", "DoorZoneDefinition", "DoorZoneMessage", "BConst", "GlobalParams",
                "PhotoIdentification", "Script", "ScriptTrigger", "ScriptAction", "(без сообщений)", "Host", "MessageProfile",
                "RedefinedMessage", "PassNumerationSettings", "ServicePart",
            }, db.Steps.Take(32).Select(x => x.Split(':')[0].Replace("Preparer", "")));
        }

        [Fact]
        public void Staff()
        {
            // Persons with their department and organisation (the reports' department too).
            Assert.Equal("Иванов|Иван|Служба безопасности|ООО «Ромашка»|А123ВС77", _f.Row("p.name, p.firstname, d.attributeval, o.attributeval, p.addfld1",
                "staff.person p join staff.dictvals d on d.dictvalid = p.depid join staff.dictvals o on o.dictvalid = d.dv_parentid where p.tableno = '1001'"));
            Assert.Equal("Сидорова|Отдел снабжения (расформирован)|ООО «Ромашка»", _f.Row("p.name, d.attributeval, o.attributeval",
                "staff.person p join staff.dictvals d on d.dictvalid = p.depid join staff.dictvals o on o.dictvalid = d.dv_parentid where p.tableno = '1003'"));
            // Cards as hex; card 1 takes the Orion driver's number, the security pass gets a new card.
            Assert.Equal("0000000003EA;0000000003EB;0000000007D0;0000050003E9", _f.List("fullcardcode", "staff.card"));
            // Passes with their card, access level and the driver's operation group.
            const string passes = "staff.pass ps join staff.person p using (personid) join staff.card c using (cardid) join staff.acclname a using (accesslevel) left join driver.ops_groups g on g.ops_group_id = ps.pass_opsgroup_id";
            // The left join keeps passes that have no operation group. concat_ws skips nulls, so
            // those lines simply end after the access level name.
            Assert.Equal("Иванов 0000050003E9 Сотрудники ГУО Офис 3;Петров 0000000003EA Сотрудники;Сидорова 0000000003EB Уровень 2;Сидорова 0000000007D0 Нет доступа ГУО Все зоны 2",
                _f.List("concat_ws(' ', p.name, c.fullcardcode, a.accesslevelname, g.name, ps.pass_opsgroup_identification)", passes));
            // One person is excluded, so only the two passes that carry a PIN are compared.
            Assert.Equal("Иванов 1234;Сидорова 4321", _f.List("p.name || ' ' || ps.pincode", passes + " where p.name <> 'Петров'"));
            // The blocked pass: its reason, the person's count and the card's flag.
            Assert.Equal("Неизвестна|1|1", _f.Row("d.attributeval, p.blockedcount, c.blocked",
                "staff.pass ps join staff.person p using (personid) join staff.card c using (cardid) join staff.dictvals d on d.dictvalid = ps.blockedid"));
            // Access levels and their structure (readers by their new ids).
            Assert.Equal("1 Сотрудники 1;2 Уровень 2 2;3 Нет доступа 3", _f.List("concat_ws(' ', accesslevel, accesslevelname, alno)", "staff.acclname"));
            // Readers are matched through driver.devices on subdeviceno, so the check holds
            // whatever new ids they received.
            Assert.Equal("Сотрудники: Считыватель, вход;Сотрудники: Считыватель, выход;Уровень 2: Считыватель, вход",
                _f.List("a.accesslevelname || ': ' || d.name", "staff.pacclev l join staff.acclname a using (accesslevel) join driver.devices d on d.device_id = l.subdeviceno"));
            // Dictionary values (a blank one gets its default), pass-set defaults, additional fields.
            Assert.Equal("1 Сотрудник СОТРУДНИК;2 Постоянный ПОСТОЯННЫЙ;3 Неизвестна НЕИЗВЕСТНА",
                _f.List("concat_ws(' ', dictvalid, attributeval, up_attributeval)", "staff.dictvals where dictvalid < 10"));
            // Each entry is a pass set paired with one of its default dictionary values.
            Assert.Equal("1:1;2:1;4:3", _f.List("setid || ':' || dictvalid", "staff.pass_set_def"));
            Assert.Equal("Госномер автомобиля|0|1|0|1", _f.Row("fldname, fldtype, usefield, fldrequired, pos", "staff.personfname where fldstrid = 'ADDFLD1'"));
            // Holidays, time zones, door zones and their pass points.
            Assert.Equal("2025-01-01 Новый год;2025-05-09 День Победы", _f.List("to_char(hdate, 'YYYY-MM-DD') || ' ' || name", "staff.holidays"));
            // Reads zone 2 with its block name, its start and end times formatted as hours and
            // minutes, and its Monday and Saturday flags.
            Assert.Equal("Рабочая неделя|Суббота|10:00|14:00|0|1", _f.Row("b.blockname, z.zonename, to_char(z.starttime, 'HH24:MI'), to_char(z.endtime, 'HH24:MI'), z.monday, z.saturday",
                "staff.time_zones z join staff.time_blocks b using (blockno) where z.zoneno = 2"));
            // The self-join on parent_control_area_id pairs a control area with its parent.
            // Booleans are cast to text so they compare as "true" or "false".
            Assert.Equal("Офис|Территория|false|true", _f.Row("c.name, p.name, c.enable_counter::text, c.enable_attendance::text",
                "staff.control_areas c join staff.control_areas p on p.control_area_id = c.parent_control_area_id"));
            Assert.Equal("Офис: Считыватель, вход true;Территория: Считыватель, выход false", _f.List("c.name || ': ' || d.name || ' ' || pp.incoming::text",
                "staff.pass_points pp join staff.control_areas c using (control_area_id) join driver.devices d using (device_id)"));
        }

        [Fact]
        public void DriversAndHosts()
        {
            // Instances on the hosts their workstations were renumbered to (GUARD-PC had the server's socket).
            Assert.Equal("1 localhost;2 PASS-OFFICE;3 ADMIN-PC;4 GUARD-PC", _f.List("driver_host_id || ' ' || name", "driver.hosts"));
            // concat_ws puts each instance's driver type id between its name and the name of the
            // host it ended up on.
            Assert.Equal("Elsys-MB 256 PASS-OFFICE;Внешние команды 5 localhost;Орион (С2000) 512 GUARD-PC",
                _f.List("concat_ws(' ', i.name, i.driver_type_id, h.name)", "driver.instances i join driver.hosts h using (driver_host_id)"));
            // Devices with their parents (a port between controller and driver), type, address, visibility.
            Assert.Equal("Шлейф 1 (офис)|С2000-М|COM1|Орион (С2000)|11|1|true", _f.Row("d.name, p.name, g.name, i.name, d.device_type_id, d.address, d.visible::text",
                "driver.devices d join driver.devices p on p.device_id = d.parent_device_id join driver.devices g on g.device_id = p.parent_device_id join driver.instances i on i.driver_instance_id = d.driver_instance_id where d.name = 'Шлейф 1 (офис)'"));
            Assert.Equal("Считыватель, вход|Дверь 1 (проходная)|Elsys-MB", _f.Row("d.name, p.name, i.name",
                "driver.devices d join driver.devices p on p.device_id = d.parent_device_id join driver.instances i on i.driver_instance_id = d.driver_instance_id where d.name = 'Считыватель, вход'"));
            Assert.Equal("Орион (С2000)|false", _f.Row("p.name, d.visible::text", "driver.devices d join driver.devices p on p.device_id = d.parent_device_id where d.name = 'Раздел 2 (склад)'"));
            // The relay's parameters point at the new id of the zone it was linked to.
            Assert.Contains($"<LinkedZone type=\"Int32\">{_f.Row("device_id", "driver.devices where name = 'Шлейф 1 (офис)'")}</LinkedZone>",
                _f.Row("specific_params", "driver.devices where name = 'Реле 1 (сирена)'"));
            // Device groups, operation groups, driver profiles and their devices and passes.
            Assert.Equal("Раздел 1 (офис) > Шлейф 1 (офис);Раздел 2 (склад) > Реле 1 (сирена);Раздел 2 (склад) > Шлейф 2 (склад)", _f.List("o.name || ' > ' || m.name",
                "driver.device_group_contents c join driver.devices o on o.device_id = c.owner_device_id join driver.devices m on m.device_id = c.member_device_id"));
            // The where clause keeps only contents whose operation group belongs to the same
            // driver instance as the device.
            Assert.Equal("ГУО Офис 1 true: Шлейф 1 (офис) true;ГУО Офис 1 true: Шлейф 2 (склад) false", _f.List("concat_ws(' ', g.name, g.address, g.can_user_modify::text) || ': ' || d.name || ' ' || c.can_disarm::text",
                "driver.hw_ops_group_contents c join driver.ops_groups g using (ops_group_id) join driver.devices d using (device_id) where g.driver_instance_id = d.driver_instance_id"));
            // Pairs a software operation group with the hardware group it contains.
            Assert.Equal("ГУО Все зоны|true|false|ГУО Офис", _f.Row("s.name, s.is_sw_group::text, s.can_user_modify::text, h.name",
                "driver.sw_ops_group_contents c join driver.ops_groups s on s.ops_group_id = c.sw_ops_group_id join driver.ops_groups h on h.ops_group_id = c.hw_ops_group_id"));
            Assert.Equal("Офис: Раздел 1 (офис);Офис: Шлейф 1 (офис);Проходная: Считыватель, вход;Проходная: Считыватель, выход", _f.List("p.name || ': ' || d.name",
                "staff.profile_devices pd join staff.profiles p using (staff_profile_id) join driver.devices d using (device_id)"));
            // A profile's description and the driver type of its profile type.
            Assert.Equal("Проход через проходную|256", _f.Row("p.description, t.driver_type_id", "staff.profiles p join staff.profile_types t using (staff_profile_type_id) where p.name = 'Проходная'"));
            Assert.Equal("Иванов: Офис;Сидорова: Офис", _f.List("p.name || ': ' || pr.name",
                "staff.profile_passes pp join staff.profiles pr using (staff_profile_id) join staff.pass ps on ps.passid = pp.pass_id join staff.person p using (personid)"));
            // Pass return: GUARD-PC's door message also starts its unlock script.
            Assert.Equal(2, _f.Db.Count("script.triggers t join driver.devices s on s.device_id = t.script_device_id", "s.name = 'Открыть проходную'"));
            // The door's message with code 1010 must appear in two device message triggers.
            Assert.Equal(2, _f.Db.Count("script.device_message_triggers t join driver.devices d using (device_id) join driver.message_types m on m.message_type_id = t.driver_message_type_id",
                "d.name = 'Дверь 1 (проходная)' and m.code = 1010"));
        }

        [Fact]
        public void Messages()
        {
            // The database's profile of priority 15 takes the exported settings; priority 60 is added.
            Assert.Equal("1 15 Информация 0 16777215 0;2 60 Охранная тревога 16777215 255 3",
                _f.List("concat_ws(' ', message_profile_id, priority, name, font_color, back_color, sound_repeat)", "driver.message_profiles"));
            // A blank text takes the message type's text and the first profile.
            Assert.Equal("Дверь 1 (проходная): 1010 Проход по карте door.wav 15;Шлейф 1 (офис): 101 Офис взят под охрану alarm.wav 60",
                _f.List("d.name || ': ' || concat_ws(' ', r.message_type_code, r.text, r.sound, p.priority)",
                    "driver.redefined_message_types r join driver.devices d using (device_id) join driver.message_profiles p using (message_profile_id)"));
        }

        [Fact]
        public void Maps()
        {
            // The imported map set keeps its name.
            Assert.Equal("Основной набор планов", _f.Row("name", "graphics.mapsets"));
            // Colours with red and blue swapped; a blank content name takes the file name.
            Assert.Equal("1 1 этаж Основной набор планов План 1 этажа 16777215 0 16711680;2 2 этаж Основной набор планов floor2.png 12632256 0 65280",
                _f.List("concat_ws(' ', m.order_no, m.name, s.name, c.name, m.background_color, m.font_color, m.line_color)",
                    "graphics.maps m join graphics.mapsets s using (mapset_id) join graphics.map_content c using (map_content_id)"));
            // substr and encode return the first four bytes of the stored content as hex, so the
            // file's start is checked without comparing the whole image.
            Assert.Equal("floor1.png|PNG|89504e47", _f.Row("filename, format, encode(substr(content, 1, 4), 'hex')", "graphics.map_content where name = 'План 1 этажа'"));
            // Devices by their new ids (0 for a link to another map), with orientation as degrees.
            Assert.Equal("- 0 20 20 90 2;Дверь 1 (проходная) 1 300 150.25 - 0;Шлейф 1 (офис) 1 120.5 80 0 0",
                _f.List("concat_ws(' ', coalesce(d.name, '-'), md.elementtype, md.left_coordinate, md.top_coordinate, coalesce(md.rotation::text, '-'), md.p1)",
                    "graphics.map_devices md join graphics.maps m using (map_id) left join driver.devices d using (device_id) where m.name = '1 этаж'"));
            // The polygon is tied to its device through map_devices, and length gives the size of
            // its vertexes value.
            Assert.Equal("Шлейф 1 (офис)|0.5|4|32", _f.Row("d.name, p.alpha, p.count_, length(p.vertexes)",
                "graphics.map_poly p join graphics.map_devices md using (map_device_id) join driver.devices d using (device_id)"));
        }

        [Fact]
        public void Operators()
        {
            // Operators on their roles; a second level of one profile gets a copy of the role.
            Assert.Equal("admin admin: Администраторы 99;Кузнецова 2222: Дежурные операторы 2 30;Смирнов 1111: Дежурные операторы 50",
                _f.List("o.name || ' ' || o.password || ': ' || r.name || ' ' || rp.priority",
                    "operator.operators o join operator.roles r using (operator_role_id) join operator.role_privileges rp using (operator_role_id)"));
            // The copied role carries the same map and message settings and the same map set as
            // its source role. Only the name differs.
            Assert.Equal("Дежурные операторы 2 true 50 10 7 30 3 Основной набор планов;Дежурные операторы true 50 10 7 30 3 Основной набор планов",
                _f.List("concat_ws(' ', r.name, r.map_auto_switch::text, r.map_switch_prior, r.min_trouble_prior, r.msg_view_flags, r.ext_msg_close_time, r.tool_panels, s.name)",
                    "operator.roles r join graphics.mapsets s using (mapset_id) where r.name like 'Дежурные%'"));
            // This role's privileges row has priority 0 and no local login.
            Assert.Equal("Бюро пропусков|0|false", _f.Row("r.name, rp.priority, rp.has_local_login::text", "operator.roles r join operator.role_privileges rp using (operator_role_id) where r.name = 'Бюро пропусков'"));
            // Rows of operator.privileges, each shown as group:privilege with its priority.
            Assert.Equal("1:1 50;2:3 30", _f.List("privilege_group_id || ':' || privilege_id || ' ' || priority", "operator.privileges"));
            // The copied role gets its source role's script restrictions.
            Assert.Equal("Тревога в офисе", _f.List("s.name",
                "script.restricted_roles rr join operator.roles r using (operator_role_id) join driver.devices s on s.device_id = rr.script_device_id where r.name = 'Дежурные операторы 2'"));
        }

        [Fact]
        public void Scripts()
        {
            // Scripts are devices of the external commands; a second set of trigger profiles makes a copy.
            Assert.Equal("Открыть проходную < Внешние команды;Открыть проходную2 < Внешние команды;Тревога в офисе < Внешние команды",
                _f.List("s.name || ' < ' || p.name", "driver.devices s join driver.devices p on p.device_id = s.parent_device_id where p.name = 'Внешние команды'"));
            // The script device's specific_params XML carries its shortcut as an Int32 value.
            Assert.Contains("<ShortCut type=\"Int32\">113</ShortCut>", _f.Row("specific_params", "driver.devices where name = 'Открыть проходную'"));
            // distinct collapses repeated lines from the joins. The trailing space in the expected
            // text comes from an empty parameters value, which still concatenates where a null
            // would not.
            Assert.Equal("Открыть проходную <- Дверь 1 (проходная) 1010 ;Открыть проходную2 <- С2000-М 303 ;Тревога в офисе <- Шлейф 1 (офис) 101 1",
                _f.List("v", "(select distinct s.name || ' <- ' || d.name || ' ' || m.code || ' ' || t.parameters as v from script.device_message_triggers t join script.triggers st using (trigger_id) " +
                    "join driver.devices s on s.device_id = st.script_device_id join driver.devices d on d.device_id = t.device_id join driver.message_types m on m.message_type_id = t.driver_message_type_id) q"));
            // Each script's action names the target device, the action code and its execution
            // order.
            Assert.Equal("Открыть проходную -> Реле 1 (сирена) 205 1;Открыть проходную2 -> Реле 1 (сирена) 205 1;Тревога в офисе -> С2000-М 306 1",
                _f.List("s.name || ' -> ' || d.name || ' ' || a.code || ' ' || sa.execution_order",
                    "script.actions sa join driver.devices s on s.device_id = sa.script_device_id join driver.devices d on d.device_id = sa.target_device_id join driver.action_types a using (action_type_id)"));
            // The roles each script is restricted to, the copied role included.
            Assert.Equal("Открыть проходную: Бюро пропусков;Тревога в офисе: Администраторы;Тревога в офисе: Дежурные операторы;Тревога в офисе: Дежурные операторы 2",
                _f.List("s.name || ': ' || r.name", "script.restricted_roles rr join operator.roles r using (operator_role_id) join driver.devices s on s.device_id = rr.script_device_id"));
        }

        [Fact]
        public void ConstantsAndGlobalParams()
        {
            // Renamed and restricted constants; the pass numeration settings as constants.
            Assert.Equal("ADSUPPORRTED=1 AD;AUTO_PASS_NUMBER=3 COMMON;AUTO_PASS_NUM_CLEAR=2 COMMON;AUTO_PASS_NUM_WITHYEAR=2 COMMON;BASTIONACESSFIELD=ADDFLD1 BASTION",
                _f.List("name || '=' || value || ' ' || constant_group", "common.bconsts"));
            // The table holds exactly one row after the import.
            Assert.Equal(1, _f.Db.Count("common.global_params"));
            // Ten columns of that row are compared joined by '|', with time and timestamp values
            // in their text form.
            Assert.Equal("ООО «Ромашка»|0|247|08:00:00|22:00:00|2024-01-01 03:00:00|C:\\Backup\\Pass|300|30|0;;;;", _f.Row(
                "orgname, protmode, protflags, wtpregulartime, wtpntstart, pradmtime, pradmbackuppath, photowidth, msglifetime, serveroracle", "common.global_params"));
        }

        [Fact]
        public void ExistingConstantIsUpdatedNotAdded()
        {
            // The fixture put ADSUPPORRTED = 0 (group OLD) in before the import.
            Assert.Equal(1, _f.Db.Count("common.bconsts", "name = 'ADSUPPORRTED'"));
            // The constant keeps a single row, and both its value and its group now come from the
            // export.
            Assert.Equal("1|AD", _f.Row("value, constant_group", "common.bconsts where name = 'ADSUPPORRTED'"));
        }

        [Fact]
        public void ReissuedPinIsSavedAndReported()
        {
            // Petrov's pass had Ivanov's PIN 1234.
            const string passes = "staff.pass join staff.person using (personid) where name = ";
            // The reissued PIN must be four digits and differ from the PIN of the person it
            // clashed with.
            var pin = _f.Row("pincode", passes + "'Петров'");
            Assert.Matches("^[0-9]{4}$", pin);
            Assert.NotEqual(_f.Row("pincode", passes + "'Иванов'"), pin);
            // The reported line is the organisation and department path, the full name with the
            // table number, and the new PIN.
            var line = $@"ООО «Ромашка»\Бухгалтерия\Петров Пётр Петрович (табельный №: 1002): для СКУД используется новый PIN-код: {pin}";
            // Db.Messages holds the report text with each line ending in "\r\n".
            Assert.Contains(line + "\r\n", _f.Db.Messages);
            // The file path is the text between the first pair of double quotes in this message,
            // which Split('"')[1] picks out.
            var saved = _f.Db.Messages.Single(x => x.StartsWith("Изменения PIN-кодов сохранены в файл"));
            // The saved file must hold exactly the one reported line.
            Assert.Equal(new[] { line }, File.ReadAllLines(saved.Split('"')[1]));
        }
    }
}
