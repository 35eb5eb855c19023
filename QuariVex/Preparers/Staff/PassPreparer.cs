/*
 * Prepares exported pass records for import, merging in the driver context's per-pass data and
 * replacing PINs that are malformed or shared. PreparePasses first seeds a PIN-to-pass map from
 * driver data. It then streams the pass file in batches, writing rewritten passes, card updates
 * and profile links, and setting aside passes whose PIN must change. A second read of the file
 * writes only those set-aside passes with random unused 4-digit PINs. Last come new passes for
 * cards replaced by C2000 data, under one empty access level, all in one passChanges document.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

using QuariVex.Interfaces;
using QuariVex.Interfaces.Contexts;

using VersionConverter.Common;
using System.Linq;

namespace QuariVex.Preparers.Staff
{
    /// <summary>
    /// Первоначальная подготовка пропусков.
    /// </summary>
    public class PassPreparer : IImportPreparer
    {
        /// <summary>
        /// Batch size: pass elements are loaded into memory this many at a time before being
        /// processed and written.
        /// </summary>
        private const int NodePerWriteCount = 1000;

        /// <summary>
        /// Substituted for a blank or whitespace-only CORP_CODE attribute on every pass read.
        /// </summary>
        private const string EmptyCorpCodeValue = "Пусто";

        /// <summary>
        /// Required PIN length; a non-empty PIN of any other length sends its pass aside for a new
        /// PIN, and fresh PINs are zero-padded to this width.
        /// </summary>
        private const int DefaultPinLength = 4;

        /// <summary>
        /// Size of the fresh PIN pool: the numbers 0 to 9999, which with 4-digit zero padding cover
        /// every PIN from 0000 to 9999.
        /// </summary>
        private const int MaxPinCodeCount = 10000;

        /// <summary>
        /// Shared cryptographic generator used only to pick a random index into the pool of unused
        /// PINs.
        /// </summary>
        private static readonly RandomNumberGenerator PinRandom = RandomNumberGenerator.Create();

        /// <summary>
        /// Only selects the wording of the message SavePinChangeInfo records.
        /// </summary>
        private enum PinCodeType
        {
            Undefined,
            Elsys,
            C2000
        }

        private readonly IImportContext _importContext;

        /// <summary>
        /// Supplies per-pass driver data (PIN, card number, profile, opsGroupId, identification
        /// type) and maps opsGroupId values through GetOpsGroupId.
        /// </summary>
        private readonly IDriverContext _driverContext;

        private readonly ICardContext _cardContext;

        private readonly IDictionaryValueContext _dictValContext;

        private readonly IPersonContext _personContext;

        private readonly IAccessLevelContext _accessLevelContext;

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="importContext">Контекст выгрузки.</param>
        /// <param name="driverContext">Контекст драйверов.</param>
        /// <param name="cardContext">Контекст карт.</param>
        /// <param name="dictValContext">Контекст значений справочников.</param>
        /// <param name="personContext">Контекст персон.</param>
        public PassPreparer(IImportContext importContext, IDriverContext driverContext, ICardContext cardContext,
            IDictionaryValueContext dictValContext, IPersonContext personContext, IAccessLevelContext accessLevelContext)
        {
            _importContext = importContext;
            _driverContext = driverContext;
            _cardContext = cardContext;
            _dictValContext = dictValContext;
            _personContext = personContext;
            _accessLevelContext = accessLevelContext;
        }

        /// <summary>
        /// Возвращает обработчики сущностей.
        /// </summary>
        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            // The single operation this preparer exposes, registered under the name PreparePasses.
            yield return ("PreparePasses", PreparePassesAsync);
        }

        /// <summary>
        /// True when the stored card number equals the low three bytes of the driver's full card
        /// number, whatever sits in the higher bits.
        /// </summary>
        private static bool IsCardsEqual(long threeBytesCard, long fullCard)
        {
            // The shifts keep only the bits above the low 24, so subtracting them leaves the low
            // three bytes; for example 0x05123456 gives prefix 0x05000000 and remainder 0x123456,
            // which equals a stored 0x123456.
            var cardTypePrefix = fullCard >> 24 << 24;
            return threeBytesCard == (fullCard - cardTypePrefix);
        }

        private static int GetRandomIndex(int count)
        {
            var bytes = new byte[4];
            PinRandom.GetBytes(bytes);
            // Reads four random bytes as an unsigned 32-bit value and reduces it modulo count,
            // giving an index from 0 to count-1; count must be positive, which both callers ensure
            // by checking the pool is not empty.
            return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)count);
        }

        /// <summary>
        /// Normalises the block fields: any non-zero BLOCKEDID is replaced by the dictionary
        /// context's default return reason and stamped with the current local time, while an
        /// unblocked pass gets BLOCKEDID "0" and BLOCKEDDATE set from DBNull.Value.
        /// </summary>
        private void SetLockPassFields(XElement passNode)
        {
            if (XmlHelper.GetInt(passNode, "BLOCKEDID") != 0)
            {
                passNode.SetAttributeValue("BLOCKEDID", _dictValContext.DefaultReturnReasonId);
                passNode.SetAttributeValue("BLOCKEDDATE", DateTime.Now);
            }
            else
            {
                passNode.SetAttributeValue("BLOCKEDID", "0");
                passNode.SetAttributeValue("BLOCKEDDATE", DBNull.Value);
            }
        }

        /// <summary>
        /// Writes a profilePass element linking the pass to a driver profile straight into the
        /// output, as a sibling of the pass element rather than inside it.
        /// </summary>
        private static void SetPassType(XmlWriter writer, int passId, int profileId)
        {
            var profilePassNode = new XElement("profilePass",
                new XAttribute("passId", passId),
                new XAttribute("profileId", profileId));
            profilePassNode.WriteTo(writer);
        }

        /// <summary>
        /// Сохраняет информацию <see cref="PassInfo.Pin"/> при изменении ПИН-кода в пропусках.
        /// </summary>
        private void SavePinChangeInfo(ICollection<string> changedPassMessageList, XElement pass, string pincode, PinCodeType pinCodeType)
        {
            // Messages are built only for passes whose PERSONID the person context knows; an
            // unknown person produces no message at all.
            var personId = XmlHelper.GetInt(pass, "PERSONID");
            var person = _personContext.GetPersonInfo(personId);
            if (person == null)
            {
                return;
            }

            // Every message starts with workplace and full name joined by a backslash, so after
            // the final sort entries from one workplace sit together.
            var description = person.WorkPlace + "\\" + person.FullName;
            var message = "";
            // An empty PIN means the fresh pool ran out, so the exhaustion message is recorded
            // instead of a PIN.
            if (string.IsNullOrEmpty(pincode))
            {
                message = description + ": не удалось сгенерировать новый PIN-код, использовано максимальное количество PIN-кодов";
                changedPassMessageList.Add(message);
                return;
            }
            // The type only changes the wording; each of the three messages carries the new PIN.
            switch (pinCodeType)
            {
                case PinCodeType.Undefined:
                    message = description + ": для пропуска используется новый PIN-код: " + pincode;
                    break;
                case PinCodeType.Elsys:
                    message = description + ": для СКУД используется новый PIN-код: " + pincode;
                    break;
                case PinCodeType.C2000:
                    message = description + ": для С2000 используется новый PIN-код: " + pincode;
                    break;
            }
            changedPassMessageList.Add(message);
        }

        private async Task PreparePassesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Подготовка пропусков");
            // Runs the synchronous preparation on the thread pool; the token can only stop the
            // task before it starts, since PreparePasses never checks it.
            await Task.Run(() => { PreparePasses(progress); }, token);
        }

        /// <summary>
        /// Reads the driver, card, dictionary, person and access level contexts without filling any
        /// of them, and writes the pass output in three phases sharing the PIN map and the
        /// set-aside list.
        /// </summary>
        private void PreparePasses(IProgressObserver progress)
        {
            // Human-readable PIN change messages, saved sorted after the output is closed.
            var changedPassMessageList = new List<string>();
            // Ids of passes that get a fresh random PIN in the second phase; a pass is added when
            // its PIN is malformed or already held elsewhere.
            var insecurePassIds = new List<int>();
            // Pass elements rebuilt for replaced C2000 cards, held in memory until the first two
            // phases end and then written with new ids.
            var newC2000PassNodes = new List<XElement>();
            // Maps each taken PIN to the pass holding it; every key here is excluded from the
            // fresh PIN pool.
            var usedPinCodeDictionary = new Dictionary<string, int>();
            progress.NotifyProgress("Обработка данных, полученных от драйверов");
            // Seeds the PIN map from driver data: the first pass seen with a PIN owns it, and any
            // later pass with the same PIN is listed once as set aside; if passes 5 and 9 both
            // report 1234 in that order, 1234 maps to 5 and 9 is set aside.
            foreach (var driverPassInfo in _driverContext.PassInfoMap.Values)
            {
                if (!string.IsNullOrEmpty(driverPassInfo.Pin))
                {
                    if (usedPinCodeDictionary.ContainsKey(driverPassInfo.Pin))
                    {
                        if (!insecurePassIds.Contains(driverPassInfo.PassId))
                        {
                            insecurePassIds.Add(driverPassInfo.PassId);
                        }
                    }
                    else
                    {
                        usedPinCodeDictionary[driverPassInfo.Pin] = driverPassInfo.PassId;
                    }
                }
            }
            progress.NotifyProgress("Анализ карт и PIN-кодов");
            var passReader = _importContext.GetEntityReader(ExportEntityType.Pass);
            // Returns without creating the output when the reader is not on a passList start
            // element or that list holds no pass element.
            if (!passReader.IsStartElement("passList") || !passReader.ReadToDescendant("pass"))
            {
                return;
            }
            // This writer receives rewritten passes, card updates, new cards, profile links, the
            // access level and new passes, all under one passChanges root.
            using (var writer = _importContext.GetEntityWriter(ExportEntityType.Pass))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("passChanges");
                var processedPassCount = 0;
                var passIdMax = 0;
                bool hasNextPass;
                do
                {
                    var currentProcessedPassCount = 0;
                    var passBatch = new List<XElement>();
                    do
                    {
                        currentProcessedPassCount++;
                        // ReadSubtree consumes the whole pass element, leaving the reader on its
                        // end so ReadToNextSibling can move to the next pass.
                        var node = XElement.Load(passReader.ReadSubtree());
                        try
                        {
                            if (string.IsNullOrWhiteSpace(XmlHelper.GetString(node, "CORP_CODE")))
                            {
                                node.SetAttributeValue("CORP_CODE", EmptyCorpCodeValue);
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new ImportException(ex, ExportEntityType.Pass.ToString(), node);
                        }
                        passBatch.Add(node);
                        // Ends both loops once no further pass sibling exists; the inner loop also
                        // stops after 1000 elements, so at most one batch is held at a time.
                        hasNextPass = !passReader.EOF && passReader.ReadToNextSibling("pass");
                    } while (hasNextPass && currentProcessedPassCount < NodePerWriteCount);
                    if (currentProcessedPassCount == 0)
                    {
                        break;
                    }
                    processedPassCount += currentProcessedPassCount;
                    progress.NotifyProgress("Обработано записей " + processedPassCount);
                    foreach (var passNode in passBatch)
                    {
                        try
                        {
                            var passId = XmlHelper.GetInt(passNode, "PASSID");
                            // Tracks the highest PASSID in the file so new C2000 passes can be
                            // numbered above every existing one.
                            passIdMax = Math.Max(passIdMax, passId);
                            var oldPincode = XmlHelper.GetString(passNode, "PINCODE");
                            var passInfo = _driverContext.GetPassInfo(passId);
                            // Passes with C2000 data go through card comparison and PIN merging
                            // here and every path ends in continue; all other passes fall to the
                            // plain checks below.
                            if (passInfo is { HasC2000Data: true })
                            {
                                //Разбор пропусков, в которых есть данные из С2000
                                var cardId = XmlHelper.GetInt(passNode, "CARDID");
                                // Stored number of the pass's card, compared with the driver's
                                // full number; a driver number of -1 skips the card comparison and
                                // goes straight to PIN merging.
                                var cardNumber = _cardContext.GetCardNo(cardId);
                                if (passInfo.CardNumber != -1)
                                {
                                    // ReSharper disable once HeapView.SuspiciousBoxing
                                    if (!IsCardsEqual(cardNumber, passInfo.CardNumber))
                                    {
                                        //Заменить карту на новую из С2000
                                        // Если есть новая карта, то создаем новый пропуск с новой картой и проверяем, требуется ли пин-код для нового пропуска
                                        // Если требуется, то то для нового пропуска генерируем пин-код, иначе не меняем
                                        var requirePin = false;
                                        // A replaced card on a pass already set aside by the
                                        // driver PIN check takes it off the list and marks the new
                                        // pass with requirePin, so the new pass gets a fresh PIN
                                        // instead.
                                        if (insecurePassIds.Contains(passId))
                                        {
                                            insecurePassIds.Remove(passId);
                                            requirePin = true;
                                        }
                                        // && binds tighter than ||, so the pass is set aside when
                                        // its old PIN is non-empty but not 4 characters, or is
                                        // already in the map under any pass, its own driver entry
                                        // included; no new C2000 pass is built then.
                                        if (oldPincode != "" && oldPincode.Length != DefaultPinLength || usedPinCodeDictionary.ContainsKey(oldPincode))
                                        {
                                            insecurePassIds.Add(passId);
                                            continue;
                                        }

                                        // Serialises the original pass with blank opsGroupId and
                                        // identificationType; WriteTo must come before the
                                        // rewriting below, because the same node becomes the new
                                        // pass.
                                        passNode.SetAttributeValue("opsGroupId", string.Empty);
                                        passNode.SetAttributeValue("identificationType", string.Empty);
                                        SetLockPassFields(passNode);
                                        passNode.WriteTo(writer);
                                        if (oldPincode != "")
                                        {
                                            // Registers the kept old PIN so the fresh pool skips
                                            // it; the check above guarantees it has no entry yet.
                                            usedPinCodeDictionary[oldPincode] = passId;
                                        }
                                        if (passInfo.ProfileId != -1)
                                        {
                                            SetPassType(writer, passId, passInfo.ProfileId);
                                        }

                                        // Rewrites the node into a new pass: a CORP_CODE of 32
                                        // upper-case hex digits from a new GUID, the driver PIN,
                                        // and a newly created card carrying the driver's full
                                        // number, whose element is written now, ahead of the pass
                                        // that refers to it.
                                        passNode.SetAttributeValue("CORP_CODE", Guid.NewGuid().ToString().Replace("-", "").ToUpper());
                                        passNode.SetAttributeValue("PINCODE", passInfo.Pin);
                                        var (newCardId, cardNode) = _cardContext.GetNewCard(passInfo.CardNumber, 7, string.Empty, 1);
                                        cardNode.WriteTo(writer);
                                        passNode.SetAttributeValue("CARDID", newCardId);
                                        var newOpsGroupId = _driverContext.GetOpsGroupId(passInfo.OpsGroupId);
                                        passNode.SetAttributeValue("opsGroupId", newOpsGroupId == -1 ? "" : newOpsGroupId.ToString());
                                        passNode.SetAttributeValue("identificationType", passInfo.IdentificationType == IdentificationType.Undefined ? string.Empty : ((int)passInfo.IdentificationType).ToString());
                                        passNode.SetAttributeValue("requirePin", requirePin);
                                        // Queued with its requirePin flag; PASSID and ACCESSLEVEL
                                        // are assigned only when the queue is written after the
                                        // second phase.
                                        newC2000PassNodes.Add(passNode);
                                        continue;
                                    }
                                    else if(cardNumber != passInfo.CardNumber)
                                    {
                                        // Low three bytes match but the full numbers differ, as
                                        // with stored 0x123456 and driver 0x05123456, so only the
                                        // stored card number is updated to the driver's full
                                        // value.
                                        var updateCardNode = new XElement("updateCard",
                                                new XAttribute("cardId", cardId),
                                                new XAttribute("cardNumber", passInfo.CardNumber));
                                        updateCardNode.WriteTo(writer);
                                    }

                                    // A pass set aside by the driver PIN check is not written
                                    // here; the second phase writes it with a fresh PIN.
                                    if (insecurePassIds.Contains(passId))
                                    {
                                        continue;
                                    }
                                }                                

                                //Пропуск остался старый, но в пропуск может добавиться ПИН-код
                                var changePin = false;
                                // A non-empty driver PIN different from the stored one replaces
                                // it, and the checks below then apply to the new value.
                                if (passInfo.Pin != "" && passInfo.Pin != oldPincode)
                                {
                                    passNode.SetAttributeValue("PINCODE", passInfo.Pin);
                                    oldPincode = passInfo.Pin;
                                    changePin = true;
                                }

                                // Unlike the other checks, a PIN already mapped to this same pass
                                // is accepted here, so the driver PIN seeded for this pass does
                                // not set it aside.
                                if ((oldPincode != "" && oldPincode.Length != DefaultPinLength) ||
                                    (usedPinCodeDictionary.ContainsKey(oldPincode) && usedPinCodeDictionary[oldPincode] != passId))
                                {
                                    insecurePassIds.Add(passId);
                                    continue;
                                }
                                else
                                {
                                    if (changePin)
                                    {
                                        // The change is recorded only after the new PIN has passed
                                        // both checks.
                                        SavePinChangeInfo(changedPassMessageList, passNode, passInfo.Pin, PinCodeType.Elsys);
                                    }
                                    
                                    // The PIN may already be mapped to this pass from the driver
                                    // data, hence the ContainsKey guard before Add.
                                    if (oldPincode != "" && !usedPinCodeDictionary.ContainsKey(oldPincode))
                                    {
                                        usedPinCodeDictionary.Add(oldPincode, passId);
                                    }

                                    var opsGroupId = _driverContext.GetOpsGroupId(passInfo.OpsGroupId);
                                    passNode.SetAttributeValue("opsGroupId", opsGroupId == -1 ? string.Empty : opsGroupId.ToString());
                                    passNode.SetAttributeValue("identificationType", passInfo.IdentificationType == IdentificationType.Undefined ? string.Empty : ((int)passInfo.IdentificationType).ToString());
                                    SetLockPassFields(passNode);
                                    passNode.WriteTo(writer);
                                    if (passInfo.ProfileId != -1)
                                    {
                                        SetPassType(writer, passId, passInfo.ProfileId);
                                    }
                                }
                                continue;
                            }
                            else
                            {
                                //Действий со с2000 нет, остался энтри пас
                                if (oldPincode != "" && oldPincode.Length != DefaultPinLength || usedPinCodeDictionary.ContainsKey(oldPincode))
                                {
                                    // Any earlier use of the PIN, even one seeded from this pass's
                                    // own driver data, sets the pass aside for a fresh PIN.
                                    insecurePassIds.Add(passId);
                                    continue;
                                }
                            }

                            // Reached only by passes without C2000 data; driver data, when
                            // present, still supplies opsGroupId and identificationType, and a
                            // mapped opsGroupId of -1 becomes blank.
                            if (passInfo != null)
                            {
                                var opsGroupId = _driverContext.GetOpsGroupId(passInfo.OpsGroupId);
                                passNode.SetAttributeValue("opsGroupId", opsGroupId == -1 ? string.Empty : opsGroupId.ToString());
                                passNode.SetAttributeValue("identificationType", passInfo.IdentificationType == IdentificationType.Undefined ? string.Empty : ((int)passInfo.IdentificationType).ToString());
                            }
                            else
                            {
                                passNode.SetAttributeValue("opsGroupId", "");
                                passNode.SetAttributeValue("identificationType", "");
                            }
                            SetLockPassFields(passNode);
                            passNode.WriteTo(writer);
                            if (oldPincode != "")
                            {
                                // Add cannot meet an existing key here, because a PIN already in
                                // the map sent the pass aside above.
                                usedPinCodeDictionary.Add(oldPincode, passId);
                            }
                            // The profile link is written only when driver data exists with a
                            // profile other than -1.
                            if (passInfo is { ProfileId: not -1 })
                            {
                                SetPassType(writer, passId, passInfo.ProfileId);
                            }
                        }
                        catch (Exception er)
                        {
                            // Wraps any failure together with the pass element so the import error
                            // identifies the record.
                            throw new ImportException(er, ExportEntityType.Pass.ToString(), passNode);
                        }

                    }
                }
                while (hasNextPass);

                // Built after the first phase, so the pool excludes every PIN from driver data and
                // every PIN kept on a written pass; the number 7, for example, becomes "0007".
                var pinNumberList = Enumerable.Range(0, MaxPinCodeCount).Select(pin => pin.ToString().PadLeft(DefaultPinLength, '0')).Where(pinStr => !usedPinCodeDictionary.ContainsKey(pinStr)).ToList();

                if (insecurePassIds.Any())
                {
                    //Все проблемные пропуска преобразуем в безопасные 
                    progress.NotifyProgress("Добавление пропусков с изменёнными PIN-кодами");
                    // Opens the pass file again from the start; the second phase rereads every
                    // pass but rewrites only those set aside.
                    passReader = _importContext.GetEntityReader(ExportEntityType.Pass);
                    passReader.ReadToDescendant("pass");
                    processedPassCount = 0;
                    bool hasNextInsecurePass;
                    do
                    {
                        var currentProcessedPassCount = 0;
                        var passBatch = new List<XElement>();
                        do
                        {
                            currentProcessedPassCount++;
                            var node = XElement.Load(passReader.ReadSubtree());
                            try
                            {
                                if (string.IsNullOrWhiteSpace(XmlHelper.GetString(node, "CORP_CODE")))
                                {
                                    node.SetAttributeValue("CORP_CODE", EmptyCorpCodeValue);
                                }
                            }
                            catch (Exception ex)
                            {
                                throw new ImportException(ex, ExportEntityType.Pass.ToString(), node);
                            }
                            passBatch.Add(node);
                            hasNextInsecurePass = !passReader.EOF && passReader.ReadToNextSibling("pass");
                        } while (hasNextInsecurePass && currentProcessedPassCount < NodePerWriteCount);
                        if (currentProcessedPassCount == 0)
                        {
                            break;
                        }
                        processedPassCount += currentProcessedPassCount;
                        progress.NotifyProgress("Обработано записей " + processedPassCount);
                        foreach (var passNode in passBatch)
                        {
                            try
                            {
                                var passId = XmlHelper.GetInt(passNode, "PASSID");
                                // Every pass not in the list was already written by the first
                                // phase, so it is skipped here.
                                if (!insecurePassIds.Contains(passId))
                                {
                                    continue;
                                }
                                var passInfo = _driverContext.GetPassInfo(passId);
                                if (passInfo != null)
                                {
                                    var opsGroupId = _driverContext.GetOpsGroupId(passInfo.OpsGroupId);
                                    passNode.SetAttributeValue("opsGroupId", opsGroupId == -1 ? string.Empty : opsGroupId.ToString());
                                    passNode.SetAttributeValue("identificationType", passInfo.IdentificationType == IdentificationType.Undefined ? string.Empty : ((int)passInfo.IdentificationType).ToString());
                                }
                                else
                                {
                                    passNode.SetAttributeValue("opsGroupId", string.Empty);
                                    passNode.SetAttributeValue("identificationType", string.Empty);
                                }

                                string pincode;
                                if (pinNumberList.Any())
                                {
                                    // Picks a random unused PIN and removes it from the pool, so
                                    // no two passes in this run receive the same one.
                                    var pinIndex = GetRandomIndex(pinNumberList.Count);
                                    pincode = pinNumberList.ElementAt(pinIndex);
                                    pinNumberList.Remove(pincode);
                                }
                                else
                                {
                                    pincode = string.Empty;
                                    // With the pool empty the pass is written with a blank PIN and
                                    // the exhaustion is reported through progress.
                                    progress.NotifyProgress("Не удалось сгенерировать новый PIN-код, использовано максимальное количество PIN-кодов");
                                }

                                passNode.SetAttributeValue("PINCODE", pincode);

                                // Logged as an Elsys PIN change, or as pool exhaustion when the
                                // PIN is blank.
                                SavePinChangeInfo(changedPassMessageList, passNode, pincode, PinCodeType.Elsys);

                                SetLockPassFields(passNode);
                                passNode.WriteTo(writer);
                                if (pincode != "")
                                {
                                    // Registers the new PIN; it came from the pool, so the map has
                                    // no entry for it yet.
                                    usedPinCodeDictionary.Add(pincode, passId);
                                }
                                if (passInfo is { ProfileId: not -1 })
                                {
                                    SetPassType(writer, passId, passInfo.ProfileId);
                                }
                            }
                            catch (Exception er)
                            {
                                throw new ImportException(er, ExportEntityType.Pass.ToString(), passNode);
                            }
                        }
                    }
                    while (hasNextInsecurePass);
                }

                if (newC2000PassNodes.Any())
                {
                    progress.NotifyProgress("Добавление охранных пропусков");
                    //Добавляем новый уровень доступа для охранных пропусков
                    var c2000AccessLevel = _accessLevelContext.GetEmptyAccessLevel();
                    // Writes one empty access level element, which every queued C2000 pass
                    // references through its ACCESSLEVEL attribute.
                    var accLevelNode = new XElement("emptyAccessLevel",
                            new XAttribute("id", c2000AccessLevel.Id),
                            new XAttribute("name", c2000AccessLevel.Name));
                    accLevelNode.WriteTo(writer);
                    progress.NotifyProgress("Добавлен уровень доступа \"" + c2000AccessLevel.Name + "\" для пропусков, имеющих только охранные функции");

                    var passCounter = 0;

                    foreach (var passNode in newC2000PassNodes)
                    {
                        try
                        {
                            passCounter++;
                            // Only passes marked requirePin in the first phase draw from the pool;
                            // the rest keep the driver PIN set when they were rebuilt.
                            if (XmlHelper.GetBool(passNode, "requirePin"))
                            {
                                string pincode;
                                if (pinNumberList.Any())
                                {
                                    var pinIndex = GetRandomIndex(pinNumberList.Count);
                                    pincode = pinNumberList.ElementAt(pinIndex);
                                    pinNumberList.Remove(pincode);
                                }
                                else
                                {
                                    pincode = string.Empty;
                                    progress.NotifyProgress("Не удалось сгенерировать новый PIN-код, использовано максимальное количество PIN-кодов");
                                }

                                passNode.SetAttributeValue("PINCODE", pincode);

                                SavePinChangeInfo(changedPassMessageList, passNode, pincode, PinCodeType.C2000);
                            }

                            // New ids continue from the highest PASSID read; with a maximum of 250
                            // the first queued pass becomes 251 and the next 252.
                            passNode.SetAttributeValue("PASSID", ++passIdMax);
                            passNode.SetAttributeValue("ACCESSLEVEL", c2000AccessLevel.Id);

                            SetLockPassFields(passNode);
                            passNode.WriteTo(writer);
                        }
                        catch (Exception er)
                        {
                            throw new ImportException(er, ExportEntityType.Pass.ToString(), passNode);
                        }
                    }
                    progress.NotifyProgress("Добавлено охранных пропусков: " + passCounter);
                }

                // Closes the passChanges root after all three phases.
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Close();
            }
            // Nothing is saved when no PIN changed.
            if (!changedPassMessageList.Any())
            {
                return;
            }
            // Sorted with the default string comparer, so messages group by their workplace
            // prefix.
            changedPassMessageList.Sort();
            _importContext.SavePinCodeChanges(changedPassMessageList);
        }
    }
}
