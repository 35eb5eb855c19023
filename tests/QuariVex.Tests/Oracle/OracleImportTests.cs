/*
 * Each fact reads the statements that OracleImportFixture captured during provider.ImportAsync,
 * oldest first, and checks the parameter values and order that one domain produced. Statements are
 * found by ordinal, case-sensitive substrings of their command text, so a fragment must match the
 * SQL exactly as the steps write it. Index compares positions to prove step order. Tests in the
 * OracleStatementLog collection are not run in parallel with each other, which matters because one
 * fact here clears and refills the shared log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Autofac;
using Oracle.ManagedDataAccess.Client;
using QuariVex.DatabaseProviders.Oracle;
using Xunit;

namespace QuariVex.Tests.Oracle
{
    /// <summary>
    /// One fact per domain over the statements that the Oracle steps sent to the stand-in client
    /// for the sample export, as prepared by the program's preparers (see OracleImportFixture).
    /// </summary>
    [Collection("OracleStatementLog")]
    public class OracleImportTests : IClassFixture<OracleImportFixture>
    {
        /// <summary>
        /// Device settings and script parameters are sent as XML bytes in code page 1251, and this
        /// encoding decodes them for the checks.
        /// </summary>
        private static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);

        /// <summary>
        /// All facts share the fixture's one list, so none of them may depend on running before
        /// another.
        /// </summary>
        private readonly IReadOnlyList<OracleStatement> _log;

        public OracleImportTests(OracleImportFixture import)
        {
            _log = import.Statements;
        }

        [Fact]
        public void Persons()
        {
            // The trailing parenthesis keeps out inserts into other tables whose names start with
            // PERSON.
            var persons = All("INSERT INTO PERSON (");
            // Persons are inserted in id order, and each id is compared as a number through
            // Numbers.
            Assert.Equal(new long[] { 1, 2, 3 }, Numbers(persons, "pPERSONID"));
            Assert.Equal(new[] { "Иванов", "Петров", "Сидорова" }, persons.Select(x => x.GetParameterValue("pNAME")));
            // 11 to 13 are the departments inserted in Organisation, so each person points at the
            // new department ids.
            Assert.Equal(new long[] { 11, 12, 13 }, Numbers(persons, "pDEPID"));
            // An empty CORP_CODE is filled by the preparer.
            Assert.Equal("Пусто", persons[1].GetParameterValue("pCORP_CODE"));
            // The birth date is bound as a DateTime, not as the export's text.
            Assert.Equal(new DateTime(1980, 3, 15), persons[0].GetParameterValue("pBIRTHDATE"));
            Assert.Equal("А123ВС77", persons[0].GetParameterValue("pADDFLD1"));

            var fields = All("UPDATE PERSONFNAME");
            // The first extra field is marked used with 1, while the second binds DBNull rather
            // than 0.
            Assert.Equal(new object[] { "ADDFLD1", "Госномер автомобиля", 1 }, Values(fields[0], "pStrId", "pName", "pIsUsed"));
            Assert.Equal(DBNull.Value, fields[1].GetParameterValue("pIsUsed"));

            // The largest personnel number is taken as a number, not as text.
            var maxTableNo = Single("from tablenumbers").CommandText;
            // Taken as text, '9' would sort above '10', so the maximum must be computed
            // numerically.
            Assert.Contains("to_number(tableno)", maxTableNo);
            Assert.DoesNotContain("'9223372036854775807'", maxTableNo);
        }

        [Fact]
        public void Passes()
        {
            var passes = All("INSERT INTO PASS (");
            // The order 1, 3, 2, 4 means passes[2] is pass 2. The 50 below is the value the
            // fixture queued for SQ_OPSGROUP.NEXTVAL.
            Assert.Equal(new long[] { 1, 3, 2, 4 }, Numbers(passes, "pPASSID"));
            // Pass 1 gets the new ops group of its Orion pass info.
            Assert.Equal(new object[] { 1, 50, 3 }, Values(passes[0], "pCARDID", "pPASS_OPSGROUP_ID", "pPASS_OPSGROUP_IDENTIFICATION"));
            // Pass 2 reused pass 1's PIN: reissued, and blocked with the default return reason.
            Assert.Equal("1234", passes[0].GetParameterValue("pPINCODE"));
            // The reissued PIN is random, so only its form (four digits) and its difference from
            // 1234 are checked.
            Assert.Matches("^[0-9]{4}$", (string)passes[2].GetParameterValue("pPINCODE"));
            Assert.NotEqual("1234", passes[2].GetParameterValue("pPINCODE"));
            Assert.Equal(15, passes[2].GetParameterValue("pBLOCKEDID"));
            Assert.Equal("PIN совпадает с пропуском 1", passes[2].GetParameterValue("pPS_COMMENT"));
            // A pass that is not blocked binds DBNull, not 0.
            Assert.Equal(DBNull.Value, passes[0].GetParameterValue("pBLOCKEDID"));
            // Pass 4 is the new security-only pass, with its new card and the empty access level.
            Assert.Equal(new object[] { 4, 3, 3, "4321", 51 },
                Values(passes[3], "pCARDID", "pACCESSLEVEL", "pPERSONID", "pPINCODE", "pPASS_OPSGROUP_ID"));
            // The new card's code 0000000007D0 is 0x7D0 = 2000 written as 12 hex digits.
            Assert.Equal(new object[] { 4, "0000000007D0", 7 }, Values(Single("INSERT INTO CARD (CARDID, FULLCARDCODE"), "pId", "pCardNo", "pDomain"));
            Assert.Equal(new object[] { 3, "Нет доступа" }, Values(Single("INSERT INTO ACCLNAME(ACCESSLEVEL, ACCESSLEVELNAME)"), "pId", "pName"));

            // Only passes 1 and 3 are linked to profile 4, in insert order.
            Assert.Equal(new[] { new object[] { 1, 4 }, new object[] { 3, 4 } },
                All("INSERT INTO PROFILE_PASS").Select(x => Values(x, "pPassId", "pProfileId")));
            // These parameter names carry no p prefix, and GetParameterValue strips only a leading
            // ':', so the names must match exactly as bound.
            Assert.Equal(new object[] { "0000050003E9", 1 }, Values(Single("UPDATE CARD SET FULLCARDCODE"), "cardNo", "id"));
            // Single also asserts that each of these statements is sent exactly once.
            Single("insert into lastplace");
            Single("p.blockedcount = ps.cnt");
        }

        [Fact]
        public void Cards()
        {
            // Existing cards are deleted before the new ones go in. A reversed order would wipe
            // the inserted cards.
            Assert.True(Index("DELETE FROM CARD WHERE CARDID > 0") < Index("INSERT INTO CARD (CARDID,FULLCARDCODE"));
            var cards = All("INSERT INTO CARD (CARDID,FULLCARDCODE");
            // CARDID values are compared as boxed ints, so they must be bound as int, not as text.
            Assert.Equal(new object[] { 1, 2, 3 }, cards.Select(x => x.GetParameterValue("pCARDID")));
            // Card.xml's decimal numbers 1001-1003 as 12-digit hex.
            Assert.Equal(new object[] { "0000000003E9", "0000000003EA", "0000000003EB" }, cards.Select(x => x.GetParameterValue("pFULLCARDCODE")));
            // Card 1 gets an empty abbreviation, bound as "", not DBNull.
            Assert.Equal(new object[] { 1, "", 1 }, Values(cards[0], "pCARDDOMAIN", "pCARDABBR", "pCARDSTATUS"));
        }

        [Fact]
        public void Organisation()
        {
            // The fragment runs up to DV_PARENTID, which separates organisation rows from the
            // plain dictionary inserts checked in DictionaryValues.
            var org = All("INSERT INTO DICTVALS (DICTVALID,ATTRIBUTEID,ATTRIBUTEVAL,UP_ATTRIBUTEVAL,DV_PARENTID");
            // The organisation is 10, with attribute 7 and parent 0. Its departments 11 to 13 have
            // attribute 6 and parent 10.
            Assert.Equal(new object[] { 10, 11, 12, 13 }, org.Select(x => x.GetParameterValue("pDICTVALID")));
            Assert.Equal(new object[] { 7, 6, 6, 6 }, org.Select(x => x.GetParameterValue("pATTRIBUTEID")));
            Assert.Equal(new object[] { 0, 10, 10, 10 }, org.Select(x => x.GetParameterValue("pDV_PARENTID")));
            // UP_ATTRIBUTEVAL is the upper-cased name. WORKPLACEDEP is empty for the organisation
            // itself.
            Assert.Equal(new object[] { "ООО «Ромашка»", "ООО «РОМАШКА»", "ООО «Ромашка»", "" },
                Values(org[0], "pATTRIBUTEVAL", "pUP_ATTRIBUTEVAL", "pWORKPLACEORG", "pWORKPLACEDEP"));
            // The moved-up department of OrgReports.
            Assert.Equal(new object[] { "Отдел снабжения (расформирован)", "ООО «Ромашка»" }, Values(org[3], "pATTRIBUTEVAL", "pWORKPLACEORG"));
        }

        [Fact]
        public void DictionaryValues()
        {
            Assert.True(Index("DELETE FROM DICTVALS WHERE DICTVALID > 0") < Index("INSERT INTO DICTVALS (DICTVALID,ATTRIBUTEID,ATTRIBUTEVAL,UP_ATTRIBUTEVAL)"));
            // The closing parenthesis after UP_ATTRIBUTEVAL excludes the longer column list used
            // for organisation rows.
            var values = All("INSERT INTO DICTVALS (DICTVALID,ATTRIBUTEID,ATTRIBUTEVAL,UP_ATTRIBUTEVAL)");
            Assert.Equal(new object[] { 1, 2, 3 }, values.Select(x => x.GetParameterValue("pDICTVALID")));
            // Traced: the value Сотрудник becomes СОТРУДНИК in UP_ATTRIBUTEVAL.
            Assert.Equal(new object[] { 1, "Сотрудник", "СОТРУДНИК" }, Values(values[0], "pATTRIBUTEID", "pATTRIBUTEVAL", "pUP_ATTRIBUTEVAL"));

            Assert.Equal(new[] { new object[] { 1, 1 }, new object[] { 2, 1 }, new object[] { 4, 3 } },
                All("INSERT INTO PASS_SET_DEF").Select(x => Values(x, "pSetId", "pDictValId")));

            // Ids 14 to 16 continue after the organisation's 10 to 13. Only the first row is
            // marked system with 1; the others bind DBNull.
            var system = All("UP_ATTRIBUTEVAL, ISYSTEM)");
            Assert.Equal(new[] { new object[] { 14, 10, 1 }, new object[] { 15, 13, DBNull.Value }, new object[] { 16, 14, DBNull.Value } },
                system.Select(x => Values(x, "pId", "pAttributeId", "pIsSystem")));
            Assert.Equal("Возврат системой репликации", system[0].GetParameterValue("pValue"));
        }

        [Fact]
        public void AccessLevels()
        {
            Assert.True(Index("DELETE FROM ACCLNAME") < Index("INSERT INTO ACCLNAME (ACCESSLEVEL,"));
            var levels = All("INSERT INTO ACCLNAME (ACCESSLEVEL,");
            // Level 1 is the default and level 2 the simplified one; each flag is bound as 1 or 0.
            Assert.Equal(new[] { new object[] { 1, "Сотрудники", 1, 0 }, new object[] { 2, "Уровень 2", 0, 1 } },
                levels.Select(x => Values(x, "pACCESSLEVEL", "pACCESSLEVELNAME", "pISDEFAULT", "pISSIMPLIFIED")));

            // Old sdns 203/204 are the Elsys readers, new sdns 1011/1012.
            Assert.Equal(new[] { new object[] { 1011, 1, 1 }, new object[] { 1012, 1, 1 }, new object[] { 1011, 2, 1 } },
                All("INSERT INTO PACCLEV").Select(x => Values(x, "pSUBDEVICENO", "pACCESSLEVEL", "pBLOCKNO")));
            // ALNO is cleared only after the passes are inserted.
            Assert.True(Index("INSERT INTO PASS (") < Index("UPDATE ACCLNAME SET ALNO = NULL"));
        }

        [Fact]
        public void Holidays()
        {
            // Holiday dates are bound as DateTime, and both have type 1.
            Assert.Equal(new[] { new object[] { new DateTime(2025, 1, 1), "Новый год", 1 }, new object[] { new DateTime(2025, 5, 9), "День Победы", 1 } },
                All("INSERT INTO HOLIDAYS").Select(x => Values(x, "pHDATE", "pNAME", "pHOLIDAYTYPE")));
        }

        [Fact]
        public void TimeZones()
        {
            // Old time blocks are deleted before the new block is inserted.
            Assert.True(Index("DELETE FROM TIME_BLOCKS") < Index("INSERT INTO TIME_BLOCKS"));
            var block = Single("INSERT INTO TIME_BLOCKS");
            Assert.Equal(new object[] { "Рабочая неделя", new DateTime(2024, 1, 1) }, Values(block, "pBLOCKNAME", "pSTARTDATE"));
            // These values may come as text or numbers, so Number compares what they carry.
            Assert.Equal(new long[] { 1, 7, 0 }, new[] { "pBLOCKNO", "pPERIOD", "pELSNOTUSEHOL" }.Select(x => Number(block.GetParameterValue(x))));

            var zones = All("INSERT INTO TIME_ZONES");
            Assert.Equal(new long[] { 1, 2 }, Numbers(zones, "pZONENO"));
            // Times are bound on 30 December 1899, the OLE Automation zero date, so only the time
            // of day carries meaning.
            Assert.Equal(new object[] { "Суббота", new DateTime(1899, 12, 30, 10, 0, 0), new DateTime(1899, 12, 30, 14, 0, 0) },
                Values(zones[1], "pZONENAME", "pSTARTTIME", "pENDTIME"));
            // The days run Sunday first. Zone 1 is set for Monday to Friday only.
            Assert.Equal(new long[] { 0, 1, 1, 1, 1, 1, 0 },
                new[] { "pSUNDAY", "pMONDAY", "pTEUSDAY", "pWEDNESDAY", "pTHIRSDAY", "pFRIDAY", "pSATURDAY" }.Select(x => Number(zones[0].GetParameterValue(x))));
        }

        [Fact]
        public void DoorZonesAndDoorZoneMessages()
        {
            Assert.True(Index("DELETE FROM DOORZONE") < Index("INSERT INTO DOORZONE ("));
            var zones = All("INSERT INTO DOORZONE (");
            // Zone 2 (Офис) has zone 1 as its parent, does not count RAMs, and is limited to 50
            // people.
            Assert.Equal(new[] { new object[] { 1, "Территория", 0, 1, 0 }, new object[] { 2, "Офис", 1, 0, 50 } },
                zones.Select(x => Values(x, "pDOORZONENO", "pDOORZONENAME", "pPARENT", "pCALCRAMS", "pMAXPCOUNT")));

            // Doors by their new sdns.
            Assert.Equal(new[] { new object[] { 1, 2, 1011, 1 }, new object[] { 2, 1, 1012, 0 } },
                All("INSERT INTO DZDEF").Select(x => Values(x, "pID", "pDOORZONENO", "pDOORNO", "pINPUT")));
            // Message codes translated for Elsys (10 -> 1010; 11 has no translation).
            Assert.Equal(new[] { new object[] { 1, 1, 1, 31, 1010 }, new object[] { 2, 2, 0, 31, 11 } },
                All("INSERT INTO DZMSG").Select(x => Values(x, "pId", "pDoorZoneDefId", "pIsInput", "pDevType", "pMessageCode")));
        }

        [Fact]
        public void PhotoIdentification()
        {
            // Single also asserts that exactly one photo-identification setting is written.
            var settings = Single("INSERT INTO PHOTOIDWS");
            // Old profile 1 and old sdn 203 under their new ids.
            Assert.Equal(new long[] { 101, 1011, 100, 50 },
                new[] { "pPROFILEID", "pSUBDEVICENO", "pX_POS", "pY_POS" }.Select(x => Number(settings.GetParameterValue(x))));
            Assert.Equal("Проходная, вход", settings.GetParameterValue("pSUBTEXT"));
        }

        [Fact]
        public void HostsAndPassReturn()
        {
            // GUARD-PC shared the server's socket 1, so it comes last under max + 1.
            Assert.Equal(new[] { new object[] { 2, "PASS-OFFICE", 1 }, new object[] { 3, "ADMIN-PC", 0 }, new object[] { 4, "GUARD-PC", 1 } },
                All("INSERT INTO NET").Select(x => Values(x, "pSOCKETPORT", "pCOMPNAME", "pUSEFORPASSRETURN")));

            // 1013 is the first script sdn, as Scripts shows.
            Assert.Equal(1013, Single("RETURNING TRIGGER_ID").GetParameterValue("pScNo"));
            // The fixture queued 501 as the id returned by the pass-return trigger's insert, so
            // its message trigger is found by that id.
            var messageTrigger = All("INSERT INTO DEVICE_MESSAGE_TRIGGER").Single(x => 501.Equals(x.GetParameterValue("pTriggerId")));
            Assert.Equal(new object[] { 1010, 256, 1010 }, Values(messageTrigger, "pSdn", "pDriverId", "pMsgCode"));
            // Socket 2, the pass-return host, is set to door 1010 and message 1010.
            Assert.Equal(new object[] { 2, 1010, 1010 }, Values(Single("UPDATE NET"), "pSocketId", "pDoorSdn", "pMsgCode"));
            // FixLocalHost takes the socket after the prepared maxSocketId 4.
            Assert.Equal(5, Single("OLD_LOCALHOST").GetParameterValue("pSocketId"));
        }

        [Fact]
        public void DriversAndDevices()
        {
            // 10 is the value the fixture queued for SQ_DEVICES.NEXTVAL. Each driver sits on its
            // own socket with its own driver number.
            Assert.Equal(new[] { new object[] { 10, 4, "Орион (С2000)", 512 }, new object[] { 11, 2, "Elsys-MB", 256 } },
                All("INSERT INTO DEVICES").Select(x => Values(x, "pDEVICEPORTNO", "pSOCKETPORT", "pDEVICENAME", "pDRIVERNO")));

            var devices = All("PERSISTENT_STATE)");
            // Enumerable.Range(1000, 13) is 1000 to 1012: the device sdns are consecutive from the
            // 1000 queued for SQ_SUBDEVID.NEXTVAL.
            Assert.Equal(Enumerable.Range(1000, 13), Numbers(devices, "pSdn").Select(x => (int)x));
            // devices[3] is sdn 1003, a visible child of 1002.
            Assert.Equal(new object[] { "Шлейф 1 (офис)", 10, 11, 1, 1, 1002 },
                Values(devices[3], "pName", "pDin", "pDevType", "pAddress", "pVisible", "pParent"));
            // The first device has no parent and binds DBNull.
            Assert.Equal(DBNull.Value, devices[0].GetParameterValue("pParent"));
            Assert.Equal(0, devices[7].GetParameterValue("pVisible"));

            // The relay's params, with the tag replaced by the zone's new sdn, in code page 1251.
            var update = Single("UPDATE SUBDEVID SET SPECIFICPARAMS_NEW");
            Assert.Equal(1005, update.GetParameterValue("pSdn"));
            // The bytes are decoded as code page 1251 before being parsed, so a different encoding
            // would garble the Cyrillic text or break the parse.
            var specificParams = XElement.Parse(Cp1251.GetString((byte[])update.GetParameterValue("pSpecificParams")));
            Assert.Equal(new[] { "1003", "siren" }, specificParams.Elements().Select(x => x.Value));

            // Group 1006 holds 1003, and group 1007 holds 1004 and 1005.
            Assert.Equal(new[] { new object[] { 1006, 1003, 1, 512 }, new object[] { 1007, 1004, 1, 512 }, new object[] { 1007, 1005, 1, 512 } },
                All("SUBDEVGROUP_CONTENT").Select(x => Values(x, "pGroupId", "pMemberId", "pGroupTypeCode", "pDriverId")));
            // OPSG ids are bound as strings, unlike the other ids here.
            Assert.Equal(new[] { new object[] { "50", "ГУО Офис", 0, 10 }, new object[] { "51", "ГУО Все зоны", 1, 10 } },
                All("(OPSG_ID, OPSG_NAME").Select(x => Values(x, "pId", "pName", "pType", "pDin")));
            Assert.Equal(new object[] { 1003, 1004 }, All("OPSGROUP_HW_CONTENT").Select(x => x.GetParameterValue("pSdn")));
            // Software group 51 contains hardware group 50.
            Assert.Equal(new object[] { 51, 50 }, Values(Single("OPSGROUP_SW_CONTENT"), "pSwId", "pHwId"));

            Assert.Equal(new[] { new object[] { 4, "Офис", 2, 0 }, new object[] { 5, "Проходная", 0, 0 } },
                All("MERGE INTO PROFILE").Select(x => Values(x, "pId", "pName", "pType", "pPredefined")));
            Assert.Equal(new[] { new object[] { 4, 1003 }, new object[] { 4, 1006 }, new object[] { 5, 1011 }, new object[] { 5, 1012 } },
                All("INSERT INTO PROFILE_DEVICES").Select(x => Values(x, "pProfileId", "pSdn")));
            // Profiles must exist before the statement that selects SDN, PROFILEID, 65520.
            Assert.True(Index("MERGE INTO PROFILE") < Index("SELECT SDN, PROFILEID, 65520"));
        }

        [Fact]
        public void DeviceParamsAreReadAndWrittenInThePartsCodePage()
        {
            // The bytes DriverPart writes for <SpecificParams><Mode type="String">сирена</Mode>...
            var written = Cp1251.GetBytes(new XElement("SpecificParams",
                new XElement("Mode", new XAttribute("type", "String"), "сирена")).ToString());
            // The shared log is cleared first, so this fact sees only its own statements and rows.
            OracleStatementLog.Clear();
            // One device row is queued, with the code page 1251 settings bytes as its last column.
            // QueueResult matching ignores case, so the lower-case fragment matches the provider's
            // SQL.
            OracleStatementLog.QueueResult("from subdevid s", new object[] { 1005, 3, 1, 1002, "Реле 1 (сирена)", 12, 10, 1, written });
            using (var container = Program.BuildContainer())
            using (var connection = new OracleConnection("Data Source=stand-in"))
            {
                // Open needs no server here, so the provider can be called directly.
                connection.Open();
                var provider = container.Resolve<OracleDbProvider>();

                var device = provider.GetDriverLogicDevice(connection, 10);
                // Reading back сирена proves that the settings are decoded as code page 1251 on
                // read.
                Assert.Equal("сирена", device.SpecificParams.ReadString("Mode", null));

                provider.UpdateDevice(connection, device);
                provider.InsertDevice(connection, device);
            }

            // Both the update and the insert bind pSp. Decoding them as code page 1251 and finding
            // сирена shows that they are also written in that code page.
            var saved = OracleStatementLog.Statements.Where(x => x.Parameters.Any(p => p.Name == "pSp"))
                .Select(x => Cp1251.GetString((byte[])x.GetParameterValue("pSp"))).ToList();
            Assert.Equal(2, saved.Count);
            Assert.All(saved, x => Assert.Contains("сирена", x));
            // Cleared again so that no statements or queued rows remain for later tests. The
            // fixture's list was copied earlier and is not affected.
            OracleStatementLog.Clear();
        }

        [Fact]
        public void MessageProfilesAndMessages()
        {
            // The database's profile of priority 15 takes the exported settings; priority 60 is new.
            Assert.Equal(new object[] { 7, 15, "Информация", 16777215 },
                Values(Single("update priors"), "pId", "pPriority", "pName", "pBackColor"));
            // Priority 60 has no profile in the database, so it is inserted with the exported
            // settings.
            Assert.Equal(new object[] { 60, "Охранная тревога", 255, 3, 1 },
                Values(Single("insert into priors"), "pPriority", "pName", "pBackColor", "pSoundRepeat", "pExtendedMessage"));
            // New priorities are inserted before profiles are marked as system.
            Assert.True(Index("insert into priors") < Index("SET ISSYSTEM = 1"));

            // Messages are inserted in export order.
            var messages = All("INSERT INTO MESSAGES");
            // Old sdn 103 and message code 1 under their new values.
            Assert.Equal(new object[] { 1003, 101, 60, "Офис взят под охрану", "alarm.wav" },
                Values(messages[0], "pSdn", "pMsgCode", "pPriority", "pText", "pSound"));
            // An empty text takes the message type's own text.
            Assert.Equal(new object[] { 1010, 1010, 256, 31, "door.wav" },
                Values(messages[1], "pSdn", "pMsgCode", "pDriverType", "pDeviceType", "pSound"));
        }

        [Fact]
        public void Maps()
        {
            // Old maps are deleted before the map set is inserted.
            Assert.True(Index("DELETE FROM MAPS") < Index("INSERT INTO MAPSETS"));
            Assert.Equal(new object[] { 1, "Основной набор планов" }, Values(Single("INSERT INTO MAPSETS"), "pMAPSETID", "pNAME"));

            var contents = All("INSERT INTO MAP_CONTENT");
            // An empty name takes the file name.
            Assert.Equal(new[] { "План 1 этажа", "floor2.png" }, contents.Select(x => x.GetParameterValue("pNAME")));
            var png = (byte[])contents[0].GetParameterValue("pBLOB_CONTENT");
            // 0x89 'P' 'N' 'G' is the start of the PNG file signature, so the image bytes pass
            // through unchanged.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));

            // Each map points at its own content row, in the same order.
            Assert.Equal(new[] { new object[] { 1, 1, "1 этаж", 1 }, new object[] { 2, 1, "2 этаж", 2 } },
                All("INSERT INTO MAPS ").Select(x => Values(x, "pMAP_ID", "pMAPSET_ID", "pNAME", "pMAP_CONTENT_ID")));
            // Map devices by the devices' new sdns; a plain element keeps 0.
            Assert.Equal(new object[] { 1003, 1010, 0 }, All("INSERT INTO MAP_DEVICES").Select(x => x.GetParameterValue("pSUBDEVID")));
            var polygon = Single("INSERT INTO MAP_POLY");
            Assert.Equal(new object[] { 1, 1, 0.5f, 4 }, Values(polygon, "pPOLY_ID", "pMDEV_ID", "pALPHA", "pCOUNT_"));
            // Four vertices in 32 bytes gives 8 bytes per vertex.
            Assert.Equal(32, ((byte[])polygon.GetParameterValue("pVERTEXES")).Length);
        }

        [Fact]
        public void OperatorProfilePrivileges()
        {
            // The profiles' privileges (ProfilePrivileges), then the clone 103 of profile 101 takes
            // its device permissions and script restrictions.
            var privileges = All("INSERT INTO PROFILE_PERMISSIONS");
            // The clone 103 is inserted right after its source 101.
            Assert.Equal(new object[] { 7, 101, 103, 102 }, privileges.Select(x => x.GetParameterValue("pPROFILEID")));
            // Each profile's privilege level is bound as an int.
            Assert.Equal(new object[] { 99, 50, 30, 0 }, privileges.Select(x => x.GetParameterValue("pPRIVLEVEL")));
            Assert.Equal(new object[] { 1, 0 }, Values(privileges[1], "pHAS_LOCAL_LOGIN", "pHAS_ATDPRO_LOGIN"));
            // The inform login is the administrators' (profile 7) alone.
            Assert.Equal(new object[] { 1, 0, 0, 0 }, privileges.Select(x => x.GetParameterValue("pHAS_INFORM_LOGIN")));

            // The clone's device permissions are copied with the new and existing profile ids as
            // parameters.
            Assert.Equal(new object[] { 103, 101 }, Values(Single("FROM SUBDEVID_PERMISSIONS sp"), "pNewProfileId", "pExistedProfileId"));
            Assert.Equal(new object[] { 103, 101 }, Values(Single("FROM SCRESTRICTPROFILES sc"), "pNewProfileId", "pExistedProfileId"));
            // Device permissions are copied only after the statement that selects SDN, PROFILEID,
            // 65520.
            Assert.True(Index("SELECT SDN, PROFILEID, 65520") < Index("FROM SUBDEVID_PERMISSIONS sp"));
        }

        [Fact]
        public void Scripts()
        {
            // Script 1 is copied for its second trigger's profile set.
            var scripts = All("insert into SUBDEVID");
            // Script sdns 1013 to 1015 continue after the last device sdn, 1012.
            Assert.Equal(new[] { new object[] { 1013, "Открыть проходную" }, new object[] { 1014, "Открыть проходную2" }, new object[] { 1015, "Тревога в офисе" } },
                scripts.Select(x => Values(x, "pSdn", "pName")));
            Assert.Equal(46, scripts[0].GetParameterValue("pDevType"));
            // The shortcut XML is decoded as code page 1251 and parsed.
            var shortcut = XElement.Parse(Cp1251.GetString((byte[])scripts[0].GetParameterValue("pSpecificParams")));
            Assert.Equal("113", shortcut.Element("ShortCut").Value);
            // A script without a shortcut binds DBNull for its settings.
            Assert.Equal(DBNull.Value, scripts[2].GetParameterValue("pSpecificParams"));

            Assert.Equal(new[] { new object[] { 1, 1013 }, new object[] { 2, 1014 }, new object[] { 3, 1015 } },
                All("(TRIGGER_ID, SCNO, TRIGGER_TYPE)").Select(x => Values(x, "pTriggerId", "pScNo")));
            // The pass-return trigger 501 checked in HostsAndPassReturn is left out.
            var messageTriggers = All("INSERT INTO DEVICE_MESSAGE_TRIGGER").Where(x => !501.Equals(x.GetParameterValue("pTriggerId")));
            Assert.Equal(new[] { new object[] { 1, 1010, 256, 1010, "" }, new object[] { 2, 1002, 512, 303, "" }, new object[] { 3, 1003, 512, 101, "1" } },
                messageTriggers.Select(x => Values(x, "pTriggerId", "pSdn", "pDriverId", "pMsgCode", "pParamValue")));
            // Scripts are linked to profiles: 1013 to profile 102, and 1015 to profiles 101 and 7.
            Assert.Equal(new[] { new object[] { 1013, 102 }, new object[] { 1015, 101 }, new object[] { 1015, 7 } },
                All("SELECT :pScNo, :pProfileId").Select(x => Values(x, "pScNo", "pProfileId")));

            // A command without message text binds "", not DBNull.
            Assert.Equal(new[] { new object[] { 1005, 1013, 512, 12, 205, "" }, new object[] { 1005, 1014, 512, 12, 205, "" }, new object[] { 1002, 1015, 512, 11, 306, "Тревога в офисе" } },
                All("INSERT INTO SCCONT").Select(x => Values(x, "pSdn", "pScNo", "pDriverId", "pDevType", "pActionCode", "pMsgText")));
        }

        [Fact]
        public void ConstantsAndGlobalParameters()
        {
            // Renamed by the preparer.
            Assert.Equal(new[] { new object[] { "ADSUPPORRTED", "1", "AD" }, new object[] { "BASTIONACESSFIELD", "ADDFLD1", "BASTION" } },
                All("on (bc.const_name").Select(x => Values(x, "pName", "pValue", "pGroup")));

            var global = Single("update globparams");
            // The global parameters are bound under names without a p prefix, as the update
            // statement names them.
            Assert.Equal(new object[] { "ООО «Ромашка»", 0, 247, 7, 300, "C:\\Backup\\Pass", "0;;;;" },
                Values(global, "orgname", "protmode", "protflags", "gsmport", "photowidth", "pradmbackuppath", "serveroracle"));
            // Times use the 30 December 1899 date, so only 8:00 counts. An unset overtime binds
            // DBNull.
            Assert.Equal(new DateTime(1899, 12, 30, 8, 0, 0), global.GetParameterValue("wtpregulartime"));
            Assert.Equal(DBNull.Value, global.GetParameterValue("wtpovertime1"));

            // Pass numeration: the settings as constants, the current state as sequences.
            Assert.Equal(new[] { new object[] { "AUTO_PASS_NUMBER", "3" }, new object[] { "AUTO_PASS_NUM_WITHYEAR", "2" }, new object[] { "AUTO_PASS_NUM_CLEAR", "2" } },
                All("(ID, CONST_NAME, CONST_VALUE, CONST_GROUP)").Select(x => Values(x, "pName", "pValue")));
            // pLastNumber is bound as a long, so Assert.Equal would fail on an int 4.
            Assert.Equal(new[] { new object[] { "SQ_PASS_NUM_CONST", 4L }, new object[] { "SQ_PASS_NUM_TEMP", 1L } },
                All(":pLastNumber").Select(x => Values(x, "pSequenceName", "pLastNumber")));
        }

        [Fact]
        public void ServiceSteps()
        {
            // The fragments include the closing quote and parenthesis as they appear in the
            // trigger commands' text.
            var disable = All(" DISABLE')");
            var enable = All(" ENABLE')");
            // Every trigger that is disabled is enabled again.
            Assert.Equal(disable.Count, enable.Count);
            // Disabling triggers is the very first statement of the import.
            Assert.Same(_log[0], disable[0]);
            Assert.Contains("ALTER TRIGGER TR_ABSENCE_COMMENTS_BI DISABLE", disable[0].CommandText);
            // Triggers are back on after the last import step, then the sequences follow.
            Assert.True(Index("SELECT SDN, PROFILEID, 65520") < _log.ToList().IndexOf(enable[0]));
            var sequences = All(":pTableName");
            // Sequences are reset only after the last trigger is enabled.
            Assert.True(_log.ToList().IndexOf(enable.Last()) < _log.ToList().IndexOf(sequences[0]));
            // Each sequence is set from its table's column: GACCLNAME is set from
            // ACCLNAME.ACCESSLEVEL.
            Assert.Equal(new object[] { "GACCLNAME", "ACCLNAME", "ACCESSLEVEL" }, Values(sequences[0], "pSequenceName", "pTableName", "pColumnName"));
            Assert.Contains(sequences, x => "SQ_SUBDEVID".Equals(x.GetParameterValue("pSequenceName")));

            Assert.Equal("PRO_BASTION", Single("ALL_INDEXES").GetParameterValue("pSchemaName"));
            // LOB indexes cannot be rebuilt, so they are not listed.
            Assert.Contains("AI.INDEX_TYPE <> 'LOB'", Single("ALL_INDEXES").CommandText);
            // Gathering statistics is the last statement sent.
            Assert.Contains("P_COMMON.CREATE_STATISTICS", _log.Last().CommandText);
        }

        /// <summary>
        /// Ordinal and case-sensitive, unlike the case-insensitive matching that QueueResult uses.
        /// </summary>
        private List<OracleStatement> All(string fragment) =>
            _log.Where(x => x.CommandText.IndexOf(fragment, StringComparison.Ordinal) >= 0).ToList();

        /// <summary>
        /// Assert.Single fails unless exactly one statement matches, so a lookup also proves the
        /// statement was not sent twice.
        /// </summary>
        private OracleStatement Single(string fragment) =>
            Assert.Single(_log, x => x.CommandText.IndexOf(fragment, StringComparison.Ordinal) >= 0);

        /// <summary>Where the first statement with the fragment was sent.</summary>
        private int Index(string fragment)
        {
            var index = _log.ToList().FindIndex(x => x.CommandText.IndexOf(fragment, StringComparison.Ordinal) >= 0);
            // Without this check, a missing fragment would give -1, and a test such as Index(a) <
            // Index(b) would pass wrongly.
            Assert.True(index >= 0, "No statement with " + fragment);
            return index;
        }

        /// <summary>
        /// GetParameterValue throws KeyNotFoundException on an unknown name, so a misspelled name
        /// fails the test rather than yielding null.
        /// </summary>
        private static object[] Values(OracleStatement statement, params string[] names) =>
            names.Select(statement.GetParameterValue).ToArray();

        /// <summary>Int64 columns are handed over as the export's text; the numbers they carry.</summary>
        private static IEnumerable<long> Numbers(IEnumerable<OracleStatement> statements, string name) =>
            statements.Select(x => Number(x.GetParameterValue(name))).ToList();

        /// <summary>
        /// Convert.ToInt64 with the invariant culture gives 12 for both the text "12" and the
        /// number 12.
        /// </summary>
        private static long Number(object value) => Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }
}
