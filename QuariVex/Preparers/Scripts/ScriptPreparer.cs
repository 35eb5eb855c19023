/*
 * Splits each exported script into one copy per distinct trigger profile list and records the new
 * id each copy received. A first pass over the script triggers collects distinct (scNo,
 * enabledProfileList) pairs. The full script list is then loaded once for its names, and a second,
 * streaming pass rewrites the scripts with ids taken from the driver context. The resulting map
 * from (old scNo, profile list) to new id is exposed through IScriptContext for later passes, and
 * ResetContext empties it.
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
    public class ScriptPreparer : IImportPreparer, IScriptContext, IEntityContext
    {
        private readonly IImportContext _importContext;
        private readonly IDriverContext _driverContext;
        /// <summary>
        /// Keyed by old scNo and enabledProfileList, with an empty string as the list for a script
        /// that has no triggers; the values are ids from GetNextDeviceId.
        /// </summary>
        private readonly Dictionary<Tuple<int, string>, int> _scriptScNoRestrictProfilesSdnMap
            = new Dictionary<Tuple<int, string>, int>();

        public ScriptPreparer(IImportContext importContext, IDriverContext driverContext)
        {
            _importContext = importContext;
            _driverContext = driverContext;
        }

        public IReadOnlyDictionary<Tuple<int, string>, int> ScriptScNoRestrictProfilesSdnMap
            => _scriptScNoRestrictProfilesSdnMap;

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("PrepareScripts", PrepareScriptsAsync);
        }

        private async Task PrepareScriptsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Подготовка сценариев");
            await Task.Run(() =>
            {
                var needTriggers = new List<Tuple<int, string>>();
                using (var reader = _importContext.GetEntityReader(ExportEntityType.ScriptTriggers))
                {
                    while (reader.Read())
                    {
                        if (reader.Name.Equals("scriptTrigger"))
                        {
                            var scriptTrigger = XElement.Load(reader.ReadSubtree());
                            try
                            {
                                int scNo = scriptTrigger.GetInt("scNo");
                                string enabledProfileList = scriptTrigger.GetString("enabledProfileList");
                                // Tuple compares by value, so each pair is kept once, in order of
                                // first appearance; two triggers of scNo 5 with the same list give
                                // one entry.
                                if (!needTriggers.Contains(new Tuple<int, string>(scNo, enabledProfileList)))
                                {
                                    needTriggers.Add(new Tuple<int, string>(scNo, enabledProfileList));
                                }
                            }
                            catch (Exception e)
                            {
                                var lineInfo = (IXmlLineInfo)reader;
                                throw new ImportException(e, ExportEntityType.ScriptTriggers.ToString(), scriptTrigger)
                                {
                                    LineNumber = lineInfo.LineNumber,
                                    LinePosition = lineInfo.LinePosition
                                };
                            }
                        }
                    }
                }

                // The original names of all scripts are read up front so that names generated for
                // copies avoid them; names generated here are not added to this list.
                var scriptNames = _importContext.LoadEntity(ExportEntityType.Scripts).Elements("script")
                    .Select(script => script.GetString("name")).ToList();
                using (var scriptsWriter = _importContext.GetEntityWriter(ExportEntityType.Scripts))
                {
                    scriptsWriter.WriteStartDocument();
                    scriptsWriter.WriteStartElement("scriptList");
                    using (var reader = _importContext.GetEntityReader(ExportEntityType.Scripts))
                    {
                        while (reader.Read())
                        {
                            if (reader.Name.Equals("script"))
                            {
                                var script = XElement.Load(reader.ReadSubtree());
                                try
                                {
                                    int scNo = script.GetInt("scNo");
                                    // Every script gets a fresh id even when it has no triggers,
                                    // and the first copy is written with its original name and
                                    // shortcut.
                                    var triggerKeys = needTriggers.Where(x => x.Item1 == scNo).ToList();
                                    int newSdn = _driverContext.GetNextDeviceId();
                                    script.SetAttributeValue("scNo", newSdn);
                                    script.WriteTo(scriptsWriter);
                                    // With zero or one trigger key the script is not split. Add
                                    // throws on a repeated key, for example a second script with
                                    // the same scNo, and the catch reports that as an
                                    // ImportException.
                                    if (triggerKeys.Count < 2)
                                    {
                                        _scriptScNoRestrictProfilesSdnMap.Add(
                                            triggerKeys.Count == 1 ? triggerKeys.First() : new Tuple<int, string>(scNo, string.Empty),
                                            newSdn);
                                    }
                                    else
                                    {
                                        _scriptScNoRestrictProfilesSdnMap.Add(triggerKeys.First(), newSdn);
                                        // The shortcut is cleared after the first copy is written,
                                        // so only the original keeps it and every extra copy has
                                        // an empty one.
                                        script.SetAttributeValue("shortcut", string.Empty);
                                        int index = 2;
                                        string name = script.GetString("name");
                                        // Example: a script "Lamp" with scNo 5 has profile lists
                                        // A, B and C, "Lamp2" already exists, and ids 101, 102 and
                                        // 103 come back in turn. Lamp gets 101 for A, then "Lamp3"
                                        // gets 102 for B and "Lamp4" gets 103 for C, because index
                                        // moves past the taken name and keeps rising.
                                        foreach (var next in triggerKeys.GetRange(1, triggerKeys.Count - 1))
                                        {
                                            string newName = name + index;
                                            while (scriptNames.Contains(newName))
                                            {
                                                index++;
                                                newName = name + index;
                                            }
                                            script.SetAttributeValue("name", newName);
                                            newSdn = _driverContext.GetNextDeviceId();
                                            script.SetAttributeValue("scNo", newSdn);
                                            script.WriteTo(scriptsWriter);
                                            _scriptScNoRestrictProfilesSdnMap.Add(next, newSdn);
                                            index++;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // The failure is wrapped with the entity name, the element and
                                    // the reader's position.
                                    var lineInfo = (IXmlLineInfo)reader;
                                    throw new ImportException(e, ExportEntityType.Scripts.ToString(), script)
                                    {
                                        LineNumber = lineInfo.LineNumber,
                                        LinePosition = lineInfo.LinePosition
                                    };
                                }
                            }
                        }
                    }
                    scriptsWriter.WriteEndElement();
                    scriptsWriter.WriteEndDocument();
                    scriptsWriter.Close();
                }
            }, token);
        }

        /// <summary>
        /// Emptying the map means a later run starts without ids from the previous one; no other
        /// field holds per-run state.
        /// </summary>
        public void ResetContext()
        {
            _scriptScNoRestrictProfilesSdnMap.Clear();
        }
    }
}
