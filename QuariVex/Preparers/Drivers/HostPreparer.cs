/*
 * Prepares workstation data and pass return settings, and serves as the host context that maps old
 * workstation socket ids to new ones. PrepareHosts reads every workstation, then drops or remaps
 * those that clash by socket id or name with the system server reported by the database provider.
 * It writes the rest and records old-to-new socket ids in a shared dictionary. PreparePassReturn
 * reads the workstations again and uses the driver and script contexts to turn each one used for
 * pass return into an insertTrigger or an updateNetPassReturn element. Because it looks socket ids
 * up in that dictionary, it depends on PrepareHosts running first, and GetOperationsHandlers
 * yields PrepareHosts first. ResetContext empties the dictionary.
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
using VersionConverter.Common.Entities;

namespace QuariVex.Preparers.Drivers
{
    public class HostPreparer : IImportPreparer, IHostContext, IEntityContext
    {
        private readonly IImportContext _importContext;
        /// <summary>
        /// The driver context supplies message codes, new door sdn values and driver ids for pass
        /// return; the script context supplies unlock section numbers.
        /// </summary>
        private readonly IDriverContext _driverContext;
        private readonly IScriptContext _scriptContext;

        /// <summary>
        /// Maps an old socket id to its imported id. That is the server's id for a workstation
        /// sharing the server's name, or a freshly numbered id for the workstation sharing the
        /// server's socket id under another name.
        /// </summary>
        private readonly Dictionary<int, int> _overlappedSocketIdDictionary = new Dictionary<int, int>();

        public HostPreparer(
            IImportContext importContext,
            IDriverContext driverContext,
            IScriptContext scriptContext)
        {
            _importContext = importContext;
            _driverContext = driverContext;
            _scriptContext = scriptContext;
        }

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)>
            GetOperationsHandlers()
        {
            // Order matters: pass return output reads socket ids that host preparation remaps.
            yield return ("PrepareHosts", PrepareHostsAsync);
            yield return ("PreparePassReturn", PreparePassReturnAsync);
        }

        /// <summary>
        /// Unmapped ids pass through unchanged, e.g. with {5→1}, old 5 gives 1 and old 7 gives 7.
        /// </summary>
        public int GetNewSocketIdByOldSocketId(int oldSocketId) =>
            _overlappedSocketIdDictionary.TryGetValue(oldSocketId, out var newSocketId)
                ? newSocketId
                : oldSocketId;

        private async Task PreparePassReturnAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Подготовка настроек возврата пропусков");

            await Task.Run(() =>
            {
                // Записываем настройки возврата пропусков
                using var writer = _importContext.GetEntityWriter(ExportEntityType.PassReturnSettings);

                writer.WriteStartDocument();
                writer.WriteStartElement("passReturnSettings");

                // Рабочие станции
                using var reader = _importContext.GetEntityReader(ExportEntityType.Workstation);

                while (reader.Read())
                {
                    if (!reader.Name.Equals("workstation")) continue;

                    var workstation = XElement.Load(reader.ReadSubtree());

                    try
                    {
                        // Only workstations whose isUseForPassReturn is "1" produce output. A
                        // blank door sdn or message code skips the workstation silently.
                        if (XmlHelper.GetString(workstation, "isUseForPassReturn") != "1") continue;

                        var passReturnDoorSdnRaw = XmlHelper.GetString(workstation, "passReturnDoorSdn");
                        if (string.IsNullOrWhiteSpace(passReturnDoorSdnRaw)) continue;
                        // int.Parse throws on non-numeric text; the catch below wraps this in
                        // ImportException.
                        var passReturnDoorSdn = int.Parse(passReturnDoorSdnRaw);

                        var passReturnMessageCodeRaw = XmlHelper.GetString(workstation, "passReturnMessageCode");
                        if (string.IsNullOrWhiteSpace(passReturnMessageCodeRaw)) continue;
                        var passReturnMessageCode = int.Parse(passReturnMessageCodeRaw);

                        var passReturnDevType = XmlHelper.GetInt(workstation, "passReturnDevType");

                        // The door sdn is passed by ref, so GetMessageCode may change it, and the
                        // sdn and driver lookups below then use the possibly changed value. Keep
                        // this call first.
                        var newMessageCode =
                            _driverContext.GetMessageCode(passReturnDevType, ref passReturnDoorSdn,
                                passReturnMessageCode);

                        var newSdn = _driverContext.GetNewSdnByOldSdn(passReturnDoorSdn);

                        var newDriverId = _driverContext.GetDriverTypeByOldSdn(passReturnDoorSdn);

                        // A -1 from any of the three lookups skips the workstation without writing
                        // output.
                        if (newMessageCode == -1 || newSdn == -1 || newDriverId == -1) continue;

                        // Проверяем, есть ли секция разблокировки
                        var unLockScenarioRaw = XmlHelper.GetString(workstation, "unLockScenario");
                        // A workstation with an unlock scenario never gets updateNetPassReturn,
                        // whether or not a trigger is written. Without one, the network element
                        // uses the remapped socket id.
                        if (!string.IsNullOrWhiteSpace(unLockScenarioRaw))
                        {
                            // Есть секция разблокировки, используем ее
                            var scNo = int.Parse(unLockScenarioRaw);

                            // Matches on section number only, ignoring the string part of the key.
                            // With several matches, the first in dictionary enumeration order
                            // supplies scNo.
                            var unlockScriptEntries = _scriptContext.ScriptScNoRestrictProfilesSdnMap
                                                                   .Where(x => x.Key.Item1 == scNo)
                                                                   .ToList();

                            if (unlockScriptEntries.Count == 0) continue;

                            // The trigger carries the new door sdn, driver id and message code,
                            // with an empty paramValue.
                            new XElement("insertTrigger",
                                    new XAttribute("sdn", newSdn),
                                    new XAttribute("scNo", unlockScriptEntries.First().Value),
                                    new XAttribute("paramValue", string.Empty),
                                    new XAttribute("driverId", newDriverId),
                                    new XAttribute("msgCode", newMessageCode))
                                .WriteTo(writer);

                            continue;
                        }

                        // Секции разблокировки нет, пытаемся подключить сетевую подсистему
                        new XElement("updateNetPassReturn",
                                new XAttribute("socketId", GetNewSocketIdByOldSocketId(XmlHelper.GetInt(workstation, "socketId"))),
                                new XAttribute("doorSdn", newSdn),
                                new XAttribute("msgCode", newMessageCode))
                            .WriteTo(writer);
                    }
                    catch (Exception e)
                    {
                        // Reports the outer reader's position so the error locates the failing
                        // workstation.
                        IXmlLineInfo lineInfo = (IXmlLineInfo)reader;
                        throw new ImportException(e, ExportEntityType.Workstation.ToString(), workstation)
                        {
                            LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition
                        };
                    }
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Close();
            }, token);
        }

        private async Task PrepareHostsAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Подготовка рабочих станций");

            // Reads the target server's socket id and name before the task starts. The query is
            // passed CancellationToken.None rather than the caller's token.
            var systemServerInfo = await _importContext.DbProvider
                .GetSystemServerInfoAsync(connection, CancellationToken.None);

            // Starts at the server's id and rises with each written workstation, so a renumbered
            // id lands above every written one.
            var maxSocketId = systemServerInfo.SocketId;
            // Holds the workstation that shares the server's socket id under another name. If
            // several qualify, only the last one read is kept.
            XElement? overlappedBySocketIdWorkstation = null;

            await Task.Run(() =>
            {
                // Записываем рабочие станции
                using var writer = _importContext.GetEntityWriter(ExportEntityType.Workstation);

                writer.WriteStartDocument();
                writer.WriteStartElement("workstationList");

                // Рабочие станции
                using var reader = _importContext.GetEntityReader(ExportEntityType.Workstation);

                while (reader.Read())
                {
                    if (!reader.Name.Equals("workstation")) continue;

                    var workstation = XElement.Load(reader.ReadSubtree());

                    try
                    {
                        var socketId = XmlHelper.GetInt(workstation, "socketId");
                        var workstationName = XmlHelper.GetString(workstation, "name");

                        // Example with server {1, "SRV"}: {1, "srv"} is skipped because names
                        // compare case-insensitively; {1, "WS2"} is held for renumbering; {4,
                        // "SRV"} is dropped and 4→1 is recorded; {3, "WS3"} is written and the max
                        // becomes 3.
                        if (socketId == systemServerInfo.SocketId)
                        {
                            // Совпали идентификаторы, но если имена отличаются, сохраняем для ремапа
                            // В противном случае сохраняем данные как есть
                            if (string.Equals(workstationName, systemServerInfo.Name, StringComparison.CurrentCultureIgnoreCase))
                                continue;
                            
                            overlappedBySocketIdWorkstation = workstation;
                            continue;
                        }

                        if (string.Equals(workstationName, systemServerInfo.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Нашли рабочую станцию с таким же именем, но другим socketId, добавляем в карту значений
                            _overlappedSocketIdDictionary[socketId] = systemServerInfo.SocketId;
                            continue;
                        }

                        workstation.WriteTo(writer);

                        // Only written workstations raise the maximum; dropped and held ones do
                        // not.
                        maxSocketId = Math.Max(maxSocketId, socketId);
                    }
                    catch (Exception e)
                    {
                        IXmlLineInfo lineInfo = (IXmlLineInfo)reader;
                        throw new ImportException(e, ExportEntityType.Workstation.ToString(), workstation)
                        {
                            LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition
                        };
                    }
                }

                // Continuing the example, the held workstation gets 4 (max 3 plus one), is written
                // last, and 1→4 is recorded.
                if (overlappedBySocketIdWorkstation != null)
                {
                    // Присваиваем новый Id обнаруженной рабочей станции
                    var oldSocketId = XmlHelper.GetInt(overlappedBySocketIdWorkstation, "socketId");

                    // The pre-increment makes the stored maximum equal the id just assigned.
                    overlappedBySocketIdWorkstation.SetAttributeValue("socketId", ++maxSocketId);
                    overlappedBySocketIdWorkstation.WriteTo(writer);

                    _overlappedSocketIdDictionary[oldSocketId] = maxSocketId;
                }

                // Written after all workstations and records the highest socket id in the output,
                // including a renumbered one.
                new XElement("maxSocketId", maxSocketId).WriteTo(writer);

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Close();
            }, token);
        }

        /// <summary>
        /// Clears the remap so a later run does not reuse entries from a previous one.
        /// </summary>
        public void ResetContext()
        {
            _overlappedSocketIdDictionary.Clear();
        }
    }
}
