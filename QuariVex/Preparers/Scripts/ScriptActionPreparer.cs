/*
 * Rewrites the exported script-action list so each action uses remapped codes and ids, and copies
 * it onto every script produced by the script pass. Each scriptAction element is streamed in, and
 * its actionCode, sdn and driverId are replaced using the driver context. A copy is then written
 * once per new scNo that the script context's map holds for the action's old scNo. Actions the
 * driver context cannot map, or whose scNo has no map entry, are left out. The map must already be
 * filled, so the script pass has to run before this one.
 */
using QuariVex.Interfaces;
using QuariVex.Interfaces.Contexts;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using VersionConverter.Common;

namespace QuariVex.Preparers.Scripts
{
    public class ScriptActionPreparer : IImportPreparer
    {
        private readonly IImportContext _importContext;
        private readonly IScriptContext _scriptContext;
        private readonly IDriverContext _driverContext;

        public ScriptActionPreparer(IImportContext importContext, IScriptContext scriptContext, IDriverContext driverContext)
        {
            _importContext = importContext;
            _scriptContext = scriptContext;
            _driverContext = driverContext;
        }

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("PrepareScriptsActions", PrepareScriptsActionsAsync);
        }

        private async Task PrepareScriptsActionsAsync
            (DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Подготовка действий сценариев");
            // The loop runs on a pool thread, and the token is only passed to Task.Run, so it can
            // stop the work before it starts but is not checked inside the loop.
            await Task.Run(() =>
            {
                using (var scriptActionsWriter = _importContext.GetEntityWriter(ExportEntityType.ScriptActions))
                {
                    scriptActionsWriter.WriteStartDocument();
                    scriptActionsWriter.WriteStartElement("scriptActionList");
                    using (var reader = _importContext.GetEntityReader(ExportEntityType.ScriptActions))
                    {
                        while (reader.Read())
                        {
                            if (reader.Name.Equals("scriptAction"))
                            {
                                var scriptAction = XElement.Load(reader.ReadSubtree());
                                try
                                {
                                    int oldSdn = scriptAction.GetInt("sdn");
                                    int devType = scriptAction.GetInt("devType");
                                    int actionCode = scriptAction.GetInt("actionCode");
                                    // GetActionCode takes oldSdn by ref and may replace it, so the
                                    // sdn and driver lookups below use the value it leaves, not
                                    // necessarily the one read from the element.
                                    int newActionCode = _driverContext.GetActionCode(devType, ref oldSdn, actionCode);
                                    int newSdn = _driverContext.GetNewSdnByOldSdn(oldSdn);
                                    int driverId = _driverContext.GetDriverTypeByOldSdn(oldSdn);
                                    // A -1 from any lookup marks an unmapped action, and continue
                                    // drops it without writing anything.
                                    if (newActionCode == -1 || newSdn == -1 || driverId == -1)
                                        continue;

                                    scriptAction.SetAttributeValue("actionCode", newActionCode);
                                    scriptAction.SetAttributeValue("sdn", newSdn);
                                    scriptAction.SetAttributeValue("driverId", driverId);
                                    int scNo = scriptAction.GetInt("scNo");
                                    // Only Item1 of the key is compared, so each profile-list copy
                                    // of the script gets the action. For example, if scNo 5 maps
                                    // to 101 and 102, the one element is changed and written
                                    // twice, first with scNo 101 and then with 102.
                                    foreach (int newScNo in _scriptContext.ScriptScNoRestrictProfilesSdnMap
                                        .Where(x => x.Key.Item1 == scNo).Select(x => x.Value))
                                    {
                                        scriptAction.SetAttributeValue("scNo", newScNo);
                                        scriptAction.WriteTo(scriptActionsWriter);
                                    }
                                }
                                catch (Exception e)
                                {
                                    var lineInfo = (IXmlLineInfo)reader;
                                    throw new ImportException(e, ExportEntityType.ScriptActions.ToString(), scriptAction)
                                    {
                                        LineNumber = lineInfo.LineNumber,
                                        LinePosition = lineInfo.LinePosition
                                    };
                                }
                            }
                        }
                    }
                    // An input with no scriptAction elements still yields an empty
                    // scriptActionList.
                    scriptActionsWriter.WriteEndElement();
                    scriptActionsWriter.WriteEndDocument();
                    scriptActionsWriter.Close();
                }
            }, token);
        }
    }
}
