/*
 * Collects the named operation handlers of all preparers and orders them by a fixed name queue, so
 * the run order comes from the queue, not from the order of registration. Construction throws if a
 * queued name has no handler. Handlers whose names are not queued are dropped. PrepareAsync awaits
 * the operations one after another. Each runs under its own nested observer that prefixes messages
 * with the preparer's class name and is closed with FinallyNotify.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using QuariVex.Interfaces;
using VersionConverter.Common;

namespace QuariVex.Preparers
{
    /// <summary>
    /// Runs the preparers' operations by name in a fixed order: one class may yield operations
    /// that must not run back to back.
    /// </summary>
    public class MainImportPreparer : IMainImportPreparer
    {
        /// <summary>
        /// Pairs of preparer class name and handler, in run order. Its count is the number of
        /// preparation steps that Importer announces.
        /// </summary>
        private readonly List<(string PreparerName, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> _operations =
            new List<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)>();

        public MainImportPreparer(IEnumerable<IImportPreparer> preparers)
        {
            var handlers = new Dictionary<string, (string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)>();
            foreach (var preparer in preparers)
            {
                foreach (var (name, handler) in preparer.GetOperationsHandlers())
                    handlers[name] = (preparer.GetType().Name, handler);
            }

            // Only the names in the queue are looked up, and their queue order becomes the run
            // order.
            foreach (var operationName in GetOperationsNamesQueue())
            {
                if (!handlers.TryGetValue(operationName, out var operation))
                    throw new Exception($"Отсутствует обработчик операции подготовки (операция: \"{operationName}\")");
                // Each queued name adds exactly one entry, so OperationsCount equals the queue
                // length (31).
                _operations.Add(operation);
            }
        }

        public int OperationsCount => _operations.Count;

        /// <summary>
        /// Each step comes after the steps whose contexts it uses.
        /// </summary>
        public static Queue<string> GetOperationsNamesQueue()
        {
            return new Queue<string>(new[]
            {
                "PrepareHosts",
                "PrepareCards",
                "PrepareDictionaryValues",
                "PrepareOrganizationStructure",
                "PrepareSystemDictionaryValues",
                "PreparePersons",
                "PrepareAccessLevels",
                "PrepareDrivers",
                "PreparePasses",
                "PrepareAccessLevelStructure",
                "PrepareMapContent",
                "PrepareMaps",
                "PrepareMapDevices",
                "PrepareMapPolygons",
                "PrepareOperatorsProfiles",
                "PrepareOperators",
                "PrepareOperatorProfilePrivileges",
                "SavePreparedOperators",
                "PrepareDoorZoneDefinition",
                "PrepareDoorZoneMessages",
                "PrepareBConsts",
                "PrepareGlobalParams",
                "PreparePhotoIdentification",
                "PrepareScripts",
                "PrepareScriptsTriggers",
                "PrepareScriptsActions",
                "PrepareVideoMigrationChanges",
                "PreparePassReturn",
                "PrepareMessageProfiles",
                "PrepareRedefinedMessages",
                "PreparePassNumerationSettings"
            });
        }

        public async Task PrepareAsync(DbConnection connection, IProgressObserver progress, double operationWeight,
            CancellationToken token)
        {
            foreach (var (preparerName, handler) in _operations)
            {
                // Every operation gets the same weight, so each handler reports its own share from
                // 0 to 1 within one equal step.
                var nestedProgress = new NestedProgressObserver(progress, operationWeight)
                {
                    ProgressMessagePrefix = preparerName
                };
                await handler(connection, nestedProgress, token);
                // The step's end is reported after the handler returns. This lets the root
                // observer count a step that sent no message.
                nestedProgress.FinallyNotify();
            }
        }
    }
}
