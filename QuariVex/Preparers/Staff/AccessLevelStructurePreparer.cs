/*
 * Copies access level structure entries to the import output, translating each entry's sdn to its
 * new value through the driver context. An entry whose old sdn has no new counterpart is dropped
 * without error. Every other attribute passes through unchanged. The driver context is only read
 * here, so its sdn mapping has to be filled before this handler runs.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using QuariVex.Interfaces;
using QuariVex.Interfaces.Contexts;
using VersionConverter.Common;

namespace QuariVex.Preparers.Staff
{
    /// <summary>
    ///     Подготовщик данных о порядке доступа через точки прохода для уровней доступа
    /// </summary>
    public class AccessLevelStructurePreparer : IImportPreparer
    {
        private readonly IImportContext _importContext;
        /// <summary>
        /// Source of the old-to-new sdn mapping; a result of -1 means the old sdn has no mapping.
        /// </summary>
        private readonly IDriverContext _driverContext;

        /// <summary>
        ///     .Ctor
        /// </summary>
        public AccessLevelStructurePreparer(IImportContext importContext, IDriverContext driverContext)
        {
            _importContext = importContext;
            _driverContext = driverContext;
        }
        
        #region Реализация IImportPreparer
        
        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)>
            GetOperationsHandlers()
        {
            // One named operation whose delegate performs the whole conversion.
            yield return ("PrepareAccessLevelStructure", PrepareAccessLevelStructureAsync);
        }
        
        #endregion

        /// <summary>
        ///     Преобразовать {@link ExportEntityType#ACCESS_LEVEL_STRUCTURE}
        /// </summary>
        /// <param name="connection">Подготавливаемое подключение</param>
        /// <param name="progress">Наблюдатель прогресса</param>
        /// <param name="token">Маркер отмены операции</param>
        /// <returns>Задача преобразования</returns>
        private async Task PrepareAccessLevelStructureAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Подготовка состава уровней доступа");

            // The XML pass is synchronous and runs on the thread pool; the token can stop it only
            // before it starts.
            await Task.Run(() =>
                {
                    using (var writer =
                        _importContext.GetEntityWriter(ExportEntityType.ACCESS_LEVEL_STRUCTURE))
                    {
                        writer.WriteStartDocument();

                        writer.WriteStartElement("accessLevelStructureList");
                        using (var reader = _importContext.GetEntityReader(ExportEntityType.ACCESS_LEVEL_STRUCTURE))
                        {
                            while (reader.Read())
                            {
                                // Only accessLevelStructure elements are processed; the list
                                // wrapper and other nodes are passed over.
                                if (!reader.Name.Equals("accessLevelStructure"))
                                {
                                    continue;
                                }

                                // Loading the subtree gives an editable copy of the entry, and the
                                // outer reader continues after it.
                                var accessLevelStructure = XElement.Load(reader.ReadSubtree());

                                try
                                {
                                    // Example: if old sdn 12 maps to 40, the entry is written with
                                    // sdn 40; if 12 has no mapping, -1 comes back and the entry is
                                    // skipped.
                                    var sdn = _driverContext.GetNewSdnByOldSdn(accessLevelStructure.GetInt("sdn"));
                                    
                                    // A dropped entry leaves no trace in the output and raises no
                                    // error.
                                    if(sdn == -1)
                                        continue;
                                    
                                    accessLevelStructure.SetAttributeValue("sdn", sdn);
                                    
                                    // Each entry is written only after its sdn has been replaced,
                                    // so no written entry carries an old sdn.
                                    accessLevelStructure.WriteTo(writer);
                                }
                                catch (Exception ex)
                                {
                                    // The failing element and the reader's line and column travel
                                    // with the exception, and processing stops at the first
                                    // failure.
                                    var lineInfo = (IXmlLineInfo) reader;
                                    throw new ImportException(ex, ExportEntityType.ACCESS_LEVEL_STRUCTURE.ToString(),
                                        accessLevelStructure)
                                    {
                                        LineNumber = lineInfo.LineNumber,
                                        LinePosition = lineInfo.LinePosition
                                    };
                                }
                            }
                        }

                        // An export with no entries still yields a well-formed, empty
                        // accessLevelStructureList.
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                        writer.Close();
                    }
                },
                token);
        }
    }
}
