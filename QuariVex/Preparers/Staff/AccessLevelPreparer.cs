/*
 * Copies access levels to the import output, giving each nameless level a generated name, and
 * records the largest id and every name written. GetEmptyAccessLevel uses those records to build a
 * no-access level with an unused name and the next id, then caches it. Its id and name avoid
 * clashes only after PrepareAccessLevelsAsync has read the whole file. ResetContext clears the id,
 * the names and the cached level for a new run.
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

namespace QuariVex.Preparers.Staff
{
    /// <summary>
    ///     Подготовщик данных об уровнях доступа
    /// </summary>
    public class AccessLevelPreparer : IImportPreparer, IAccessLevelContext, IEntityContext
    {
        /// <summary>
        /// Base name for the generated level; a number is appended when the base name is already
        /// taken.
        /// </summary>
        private const string GeneratedEmptyAccessLevelName = "Нет доступа";

        private readonly IImportContext _importContext;
        /// <summary>
        /// Every written name in file order, generated ones included and duplicates kept.
        /// GetEmptyAccessLevel searches it linearly.
        /// </summary>
        private readonly List<string> _accessLevelNameList = new List<string>();
        /// <summary>
        /// Largest id seen in the export and raised again by GetEmptyAccessLevel. It is zero before
        /// anything is read, so a level generated on an empty import gets id 1.
        /// </summary>
        private int _maxAccessLevelId;
        /// <summary>
        /// Cached result of GetEmptyAccessLevel; null until the first call and again after
        /// ResetContext.
        /// </summary>
        private AccessLevelInfo _emptyAccessLevelInfo;

        /// <summary>
        ///     .Ctor
        /// </summary>
        public AccessLevelPreparer(IImportContext importContext)
        {
            _importContext = importContext;
        }
        
        #region Реализация IImportPreparer
        
        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)>
            GetOperationsHandlers()
        {
            yield return ("PrepareAccessLevels", PrepareAccessLevelsAsync);
        }
        
        #endregion

        #region Реализация IAccessLevelContext
        
        public AccessLevelInfo GetEmptyAccessLevel()
        {
            // A cached level is reused, so repeated calls return the same object and consume only
            // one id. A cached Id of -1 counts as absent, and a new level is built.
            if (_emptyAccessLevelInfo != null && _emptyAccessLevelInfo.Id != -1)
            {
                return _emptyAccessLevelInfo;
            }

            var newEmptyAccessLevelName = GeneratedEmptyAccessLevelName;

            var number = 1;

            // The suffix starts at 2. With "Нет доступа" and "Нет доступа2" already in the list,
            // the loop tries 2, then 3, and settles on "Нет доступа3". The bare base name is used
            // when it is free.
            while (_accessLevelNameList.Contains(newEmptyAccessLevelName))
            {
                number++;
                newEmptyAccessLevelName = GeneratedEmptyAccessLevelName + number;
            }

            // The pre-increment both assigns and reserves the id. With a largest imported id of 7,
            // the level gets 8 and _maxAccessLevelId becomes 8. The level is only returned; this
            // method does not write it.
            _emptyAccessLevelInfo = new AccessLevelInfo
            {
                Id = ++_maxAccessLevelId,
                Name = newEmptyAccessLevelName
            };
            
            return _emptyAccessLevelInfo;
        }
        
        #endregion
        
        #region Реализация IEntityContext

        /// <summary>
        ///     Преобразовать {@link ExportEntityType#ACCESS_LEVEL}
        /// </summary>
        /// <param name="connection">Подготавливаемое подключение</param>
        /// <param name="progress">Наблюдатель прогресса</param>
        /// <param name="token">Маркер отмены операции</param>
        /// <returns>Задача преобразования</returns>
        private async Task PrepareAccessLevelsAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Подготовка уровней доступа");

            await Task.Run(() =>
                {
                    using (var writer =
                        _importContext.GetEntityWriter(ExportEntityType.ACCESS_LEVEL))
                    {
                        writer.WriteStartDocument();

                        writer.WriteStartElement("accessLevelList");
                        using (var reader = _importContext.GetEntityReader(ExportEntityType.ACCESS_LEVEL))
                        {
                            while (reader.Read())
                            {
                                if (!reader.Name.Equals("accessLevel"))
                                {
                                    continue;
                                }

                                var accessLevel = XElement.Load(reader.ReadSubtree());

                                try
                                {
                                    var id = accessLevel.GetInt("id");
                                    // Ids are not checked for uniqueness, only folded into the
                                    // maximum.
                                    _maxAccessLevelId = Math.Max(_maxAccessLevelId, id);

                                    var name = accessLevel.GetString("name");
                                    // An empty or missing name becomes "Уровень {id}", so id 5
                                    // gives "Уровень 5". The element is updated so the written
                                    // name matches the recorded one.
                                    if (string.IsNullOrEmpty(name))
                                    {
                                        name = $"Уровень {id}";
                                        accessLevel.SetAttributeValue("name", name);
                                    }

                                    accessLevel.WriteTo(writer);
                                    // The recorded name is the final one, generated or not, so
                                    // GetEmptyAccessLevel avoids both kinds.
                                    _accessLevelNameList.Add(name);
                                }
                                catch (Exception ex)
                                {
                                    // Wraps any failure with the element and the reader's current
                                    // line and column; the step stops at the first bad element.
                                    var lineInfo = (IXmlLineInfo) reader;
                                    throw new ImportException(ex, ExportEntityType.ACCESS_LEVEL.ToString(), accessLevel)
                                    {
                                        LineNumber = lineInfo.LineNumber,
                                        LinePosition = lineInfo.LinePosition
                                    };
                                }
                            }
                        }

                        writer.WriteEndElement();
                        
                        writer.WriteEndDocument();
                        
                        writer.Close();
                    }
                },
                token);
        }
        #endregion
        
        #region Реализация IResettableContext
        
        /// <summary>
        /// Without a reset, the largest id and the names from a previous file would shape the next
        /// generated empty level.
        /// </summary>
        public void ResetContext()
        {
            _maxAccessLevelId = 0;
            _accessLevelNameList.Clear();
            _emptyAccessLevelInfo = default;
        }
        
        #endregion
    }
}
