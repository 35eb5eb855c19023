/*
 * Rewrites script triggers into the new numbering and, in the same pass, derives restricted
 * profile rows from them. Each scriptTrigger element gets a new scNo from the script context, then
 * a new message code, sdn and driver id from the driver context. A missing map entry or a -1 from
 * any lookup drops the trigger. Surviving triggers are deduplicated against a key set that lives
 * as long as the instance, written with their ids replaced, and every old operator profile absent
 * from the trigger's list yields a restrictedProfile row on the second writer. The three contexts
 * are only read here, so their data must be filled before the handler runs.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using QuariVex.Interfaces;
using QuariVex.Interfaces.Contexts;
using VersionConverter.Common;

namespace QuariVex.Preparers.Scripts
{
    /// <summary>
    ///     Подготовщик данных о событиях-триггерах сценариев
    /// </summary>
    public class ScriptTriggerPreparer : IImportPreparer
    {
        private readonly IImportContext _importContext;

        /// <summary>
        /// Supplies ScriptScNoRestrictProfilesSdnMap, keyed by the old scNo together with the raw
        /// enabledProfileList string.
        /// </summary>
        private readonly IScriptContext _scriptContext;
        /// <summary>
        /// Translates device type, sdn and message code to their new values; each lookup returns -1
        /// when it has no mapping.
        /// </summary>
        private readonly IDriverContext _driverContext;
        /// <summary>
        /// Provides every old operator profile id and the new id for each, used to build
        /// restrictedProfile rows.
        /// </summary>
        private readonly IOperatorProfileContext _operProfileContext;

        /// <summary>
        /// Keys already written: new sdn, new scNo, parameter value, driver id,
        /// device type and message code. A second trigger with the same key is dropped, so the
        /// output never holds duplicates.
        /// </summary>
        private readonly HashSet<Tuple<int, int, string, int, int, int>> _scriptTriggerHashSet =
            new HashSet<Tuple<int, int, string, int, int, int>>();

        /// <summary>
        ///     .Ctor
        /// </summary>
        public ScriptTriggerPreparer(IImportContext importContext,
            IScriptContext scriptContext,
            IDriverContext driverContext,
            IOperatorProfileContext operProfileContext)
        {
            _importContext = importContext;
            _scriptContext = scriptContext;
            _driverContext = driverContext;
            _operProfileContext = operProfileContext;
        }

        #region Реализация IImportPreparer

        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)>
            GetOperationsHandlers()
        {
            // Exposes a single named operation; its delegate does the whole conversion.
            yield return ("PrepareScriptsTriggers", PrepareScriptsTriggersAsync);
        }

        #endregion

        /// <summary>
        ///     Преобразовать {@link ExportEntityType#SCRIPT_TRIGGER}
        /// </summary>
        /// <param name="connection">Подготавливаемое подключение</param>
        /// <param name="progress">Наблюдатель прогресса</param>
        /// <param name="token">Маркер отмены операции</param>
        /// <returns>Задача преобразования</returns>
        private async Task PrepareScriptsTriggersAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Подготовка событий-триггеров сценариев");

            // The XML work is synchronous, so it runs on the thread pool. The token goes only to
            // Task.Run, which can cancel the task only before the delegate starts.
            await Task.Run(() =>
            {
                using (var writer = _importContext.GetEntityWriter(ExportEntityType.SCRIPT_TRIGGER))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("scriptTriggerList");
                    // The profile writer stays open for the whole read, so a trigger and its
                    // restriction rows are produced in the same iteration.
                    using (var profileWriter = _importContext.GetEntityWriter(ExportEntityType.SCRIPT_RESTRICTED_PROFILE))
                    {       
                        profileWriter.WriteStartDocument();
                        profileWriter.WriteStartElement("scriptRestrictedProfileList");
                        using (var reader = _importContext.GetEntityReader(ExportEntityType.SCRIPT_TRIGGER))
                        {
                            while (reader.Read())
                            {
                                // The list wrapper and any other node are passed over; only
                                // scriptTrigger elements are processed.
                                if (!reader.Name.Equals("scriptTrigger"))
                                    continue;

                                // Loading the subtree gives an in-memory copy whose attributes can
                                // be changed before it is written out whole.
                                var scriptTrigger = XElement.Load(reader.ReadSubtree());

                                try
                                {
                                    var oldScriptId = scriptTrigger.GetInt("scNo");
                                    // Kept as the raw string because the map key compares the
                                    // exact text; it is parsed only later, for restriction rows.
                                    var profilesStr = scriptTrigger.GetString("enabledProfileList");
                                    
                                    // The script number and the raw profile list together pick the
                                    // new scNo. A trigger whose pair has no entry in
                                    // the map is dropped and writes nothing.
                                    if (!_scriptContext.ScriptScNoRestrictProfilesSdnMap.TryGetValue(new Tuple<int, string>(oldScriptId, profilesStr), out  var newScNo))
                                        continue;

                                    // Получено событие инициализации/завершения сценария
                                    var oldSdn = scriptTrigger.GetInt("sdn");
                                    var devType = scriptTrigger.GetInt("devType");
                                    var oldMsgCode = scriptTrigger.GetInt("msgCode");

                                    // oldSdn is passed by ref and may be replaced here, so this
                                    // call must come before the two sdn lookups, which then work
                                    // on the possibly changed value.
                                    var msgCode = _driverContext.GetMessageCode(devType, ref oldSdn, oldMsgCode);
                                    var sdn = _driverContext.GetNewSdnByOldSdn(oldSdn);
                                    var driverId = _driverContext.GetDriverTypeByOldSdn(oldSdn);

                                    // A dropped trigger leaves no output and adds nothing to the
                                    // duplicate set.
                                    if (msgCode == -1 || sdn == -1 || driverId == -1)
                                        continue;

                                    // paramValue takes part in the duplicate key but is written
                                    // back unchanged.
                                    var paramVal = scriptTrigger.GetString("paramValue");

                                    // Tuple compares by value. Example: two old triggers on
                                    // different old sdns that map to the same new sdn, with equal
                                    // scNo, paramValue, driver, devType and msgCode, produce equal
                                    // keys, so only the first is written.
                                    var newScriptTriggerKey = new Tuple<int, int, string, int, int, int>(sdn,
                                        newScNo, paramVal, driverId, devType, msgCode);

                                    if (_scriptTriggerHashSet.Contains(newScriptTriggerKey))
                                        continue;

                                    _scriptTriggerHashSet.Add(newScriptTriggerKey);

                                    // scNo is overwritten with the new scNo of the script copy made
                                    // for this profile list. The duplicate key above uses that same id.
                                    scriptTrigger.SetAttributeValue("scNo", newScNo);
                                    // Only scNo, msgCode, sdn and driverId are replaced; devType,
                                    // paramValue and every other attribute keep their exported
                                    // values.
                                    scriptTrigger.SetAttributeValue("msgCode", msgCode);
                                    scriptTrigger.SetAttributeValue("sdn", sdn);
                                    scriptTrigger.SetAttributeValue("driverId", driverId);

                                    // The trigger is written before its profile list is examined,
                                    // so a trigger is kept even when it gets no restriction rows.
                                    scriptTrigger.WriteTo(writer);

                                    // A null or empty list writes no restriction rows for this
                                    // trigger.
                                    if (string.IsNullOrEmpty(profilesStr))
                                        continue;

                                    // Select is lazy, so int.Parse runs while Except is enumerated
                                    // in the loop below. A non-numeric entry throws there and is
                                    // wrapped by the catch.
                                    var profiles = profilesStr
                                        .Split(new char[] { ';' })
                                        .Select(int.Parse); 

                                    // Если все выбранные операторы не совпадают со всеми в профиле конвертации
                                    // должен быть сгенерирован профиль сопоставления, когда в нем будут исключены такие операторы
                                    var excludedProfiles =
                                        _operProfileContext.ProfilesOldIds.Except(
                                            profiles);

                                    // Except yields each old id not in the trigger's list, without
                                    // repeats. Example: ProfilesOldIds {1, 2, 3} and "1;3" give
                                    // only 2, so one row is written with the new scNo and
                                    // GetNewProfileId(2).
                                    foreach (var profileId in excludedProfiles)
                                    {
                                        new XElement("restrictedProfile",
                                            new XAttribute("scNo", newScNo),
                                            new XAttribute("profileId",
                                                _operProfileContext.GetNewProfileId(profileId))
                                        ).WriteTo(profileWriter);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any failure in the block is rethrown as ImportException. It
                                    // carries the element and the reader's current line and
                                    // column, and stops the whole step.
                                    var lineInfo = (IXmlLineInfo) reader;
                                    throw new ImportException(ex, ExportEntityType.SCRIPT_TRIGGER.ToString(), scriptTrigger) {
                                        LineNumber = lineInfo.LineNumber,
                                        LinePosition = lineInfo.LinePosition
                                    };
                                }
                            }
                        }
                        // The profile document is ended inside its using block, before the trigger
                        // document, because its writer is nested inside the trigger writer's
                        // block.
                        profileWriter.WriteEndElement();
                        profileWriter.WriteEndDocument();
                        profileWriter.Close();
                    }
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Close();
                }
            },
                token);
        }
    }
}
