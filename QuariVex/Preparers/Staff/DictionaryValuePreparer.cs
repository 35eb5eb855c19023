/*
 * Prepares dictionary values through two operations. The first copies exported values, filling
 * blank texts from a default table and adding an upper-case copy of each, then merges three pass
 * set exports into one default list. The second appends generated system values. Both share
 * MaxDictValId: the copy raises it to the largest imported id, and the generator numbers its rows
 * above it, so the copy must run first for the new ids to stay clear of imported ones. The
 * generator also stores the id given to the DefaultReturnReasonAttributeId row in
 * DefaultReturnReasonId. ResetContext zeroes both counters.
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
    ///     Подготовщик словарных значений персонала
    /// </summary>
    public class DictionaryValuePreparer : IImportPreparer, IDictionaryValueContext, IEntityContext
    {
        /// <summary>
        /// Values with this attribute id are left out of all three pass set default lists.
        /// </summary>
        private const int PassCategoryAttributeId = 4;
        /// <summary>
        /// Attribute ids in DictValDefaultValues above this value get default rows from
        /// PrepareSystemDictionaryValuesAsync; with the table as written, those ids are 13 and 14.
        /// </summary>
        private const int MaxOldVersionAttributeId = 12;
        /// <summary>
        /// When the default row for this attribute is generated, its new id is stored in
        /// DefaultReturnReasonId.
        /// </summary>
        private const int DefaultReturnReasonAttributeId = 13;

        /// <summary>
        /// Fallback text per attribute id, used both to fill blank imported values and to generate
        /// rows for ids above MaxOldVersionAttributeId. Ids 5 to 8 have no entry, so a blank value
        /// under one of them fails the lookup and the import stops with an ImportException.
        /// </summary>
        private static readonly Dictionary<int, string> DictValDefaultValues = new Dictionary<int, string>
        {
            { 1, "Неизвестна" },
            { 2, "Неизвестен" },
            { 3, "Неизвестно" },
            { 4, "Неизвестен" },
            { 9, "Неизвестна" },
            { 10, "Неизвестна" },
            { 11, "Неизвестно" },
            { 12, "Неизвестна" },
            { 13, "Неизвестна" },
            { 14, "Неизвестно" },
        };
        
        /// <summary>
        ///     Значения установочного набора словарных значений по умолчанию
        /// </summary>
        private enum PassSetDefEnum
        {
            /// <summary>
            ///    Постоянный пропуск
            /// </summary>
            Const = 1,
            /// <summary>
            ///     Временный пропуск
            /// </summary>
            Temp = 2,
            /// <summary>
            ///     Разовый пропуск
            /// </summary>
            Once = 4
        };

        private readonly IImportContext _importContext;

        /// <summary>
        ///     .Ctor
        /// </summary>
        public DictionaryValuePreparer(IImportContext importContext)
        {
            _importContext = importContext;
        }

        #region Реализация IImportPreparer

        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)>
            GetOperationsHandlers()
        {
            // Listed before the system step, whose ids start above the MaxDictValId that this step
            // leaves behind.
            yield return ("PrepareDictionaryValues", PrepareDictionaryValuesAsync);
            yield return ("PrepareSystemDictionaryValues", PrepareSystemDictionaryValuesAsync);
        }

        #endregion
        
        /// <summary>
        ///     Максимальный идентификатор {@link ExportEntityType#DICTIONARY_VALUE}
        /// </summary>
        public int MaxDictValId { get; set; }

        /// <summary>
        ///     Возвращает словарное значение "внесен системой"
        /// </summary>
        public int DefaultReturnReasonId { get; private set; }

        /// <summary>
        ///     Сгенерировать системные словарные значения
        /// </summary>
        /// <param name="connection">Подготавливаемое подключение</param>
        /// <param name="progress">Наблюдатель прогресса</param>
        /// <param name="token">Маркер отмены операции</param>
        /// <returns>Задача преобразования</returns>
        private async Task PrepareSystemDictionaryValuesAsync(DbConnection connection,
            IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Подготовка системных словарных значений");  
            
            await Task.Run(() =>
                {
                    using (var writer =
                        _importContext.GetEntityWriter(ExportEntityType.SYSTEM_DICTIONARY_VALUE))
                    {
                        writer.WriteStartDocument();
                        writer.WriteStartElement("dictValList");

                        // First generated row. With imported ids up to 120 it gets 121 under
                        // attribute 10 and is marked isSystem; its upValue is given directly
                        // rather than derived.
                        new XElement("dictVal",
                                new XAttribute("id", ++MaxDictValId),
                                new XAttribute("attributeId", 10),
                                new XAttribute("value", "Возврат системой репликации"),
                                new XAttribute("upValue", "ВОЗВРАТ СИСТЕМОЙ РЕПЛИКАЦИИ"),
                                new XAttribute("isSystem", true))
                            .WriteTo(writer);
                        
                        progress.NotifyProgress("Подготовка словарных значений по умолчанию");
                        // With the table as written, only keys 13 and 14 pass the filter; each row
                        // takes the next id, so continuing the example they get two more ids, such
                        // as 122 and 123.
                        foreach (var dictValue in DictValDefaultValues.Where(x => x.Key > MaxOldVersionAttributeId))
                        {
                            // Unlike the row above, these rows carry no isSystem attribute, and
                            // their upValue is derived with ToUpper.
                            new XElement("dictVal",
                                    new XAttribute("id", ++MaxDictValId),
                                    new XAttribute("attributeId", dictValue.Key),
                                    new XAttribute("value", dictValue.Value),
                                    new XAttribute("upValue", dictValue.Value.ToUpper()))
                                .WriteTo(writer);
                            
                            
                            // Until this line runs, DefaultReturnReasonId keeps its reset value of
                            // 0.
                            if (dictValue.Key == DefaultReturnReasonAttributeId)
                                DefaultReturnReasonId = MaxDictValId;
                        }
                        
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                        writer.Close();
                    }
                },
                token);
        }

        /// <summary>
        ///     Подготовить {@link ExportEntityType#DICTIONARY_VALUE}
        /// </summary>
        /// <param name="connection">Подготавливаемое подключение</param>
        /// <param name="progress">Наблюдатель прогресса</param>
        /// <param name="token">Маркер отмены операции</param>
        /// <returns>Задача преобразования</returns>
        private async Task PrepareDictionaryValuesAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Подготовка словарных значений");
            // Runs the copy on the thread pool; the token can cancel it only before it starts.
            await Task.Run(() =>
                {
                    using (var writer =
                        _importContext.GetEntityWriter(ExportEntityType.DICTIONARY_VALUE))
                    {
                        writer.WriteStartDocument();
                        writer.WriteStartElement("dictValList");

                        using (var reader = _importContext.GetEntityReader(ExportEntityType.DICTIONARY_VALUE))
                        {
                            while (reader.Read())
                            {
                                // Only dictVal elements are processed; wrapper and other nodes are
                                // passed over.
                                if (!reader.Name.Equals("dictVal"))
                                {
                                    continue;
                                }

                                var dictVal = XElement.Load(reader.ReadSubtree());

                                try
                                {
                                    var value = dictVal.GetString("value");
                                    // Whitespace-only text also counts as blank. For example, "  "
                                    // under attribute 2 is replaced with "Неизвестен", and the
                                    // element is updated to match.
                                    if (string.IsNullOrWhiteSpace(value))
                                    {
                                        var attrId = dictVal.GetInt("attributeId");
                                        value = DictValDefaultValues[attrId];
                                        dictVal.SetAttributeValue("value", value);
                                    }

                                    // Raised for every element, blank or not, so the system step
                                    // starts above all imported ids. Ids are not checked for
                                    // uniqueness.
                                    MaxDictValId = Math.Max(MaxDictValId, dictVal.GetInt("id"));
                                    
                                    // upValue is always derived from the final value and
                                    // overwrites any upValue in the export. ToUpper without
                                    // arguments uses the current culture.
                                    dictVal.SetAttributeValue("upValue", value.ToUpper());

                                    dictVal.WriteTo(writer);
                                }
                                catch (Exception ex)
                                {
                                    var lineInfo = (IXmlLineInfo) reader;
                                    throw new ImportException(ex, ExportEntityType.DICTIONARY_VALUE.ToString(),
                                        dictVal)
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
                
            // Second task: merges three exports into one PASS_SET_DEF_DIC_VAL list, tagging each
            // with its pass set number. It starts only after the first task has finished.
            progress.NotifyProgress("Подготовка значений по умолчанию для наборов пропусков");
            await Task.Run(() =>
                {
                    using (var writer =
                        _importContext.GetEntityWriter(ExportEntityType.PASS_SET_DEF_DIC_VAL))
                    {
                        writer.WriteStartDocument();
                        writer.WriteStartElement("dictValList");

                        // Для {@link ExportEntityType#CONST_PASS_SET_DEF_DIC_VAL} вручную вставляем данные 
                        using (var reader = _importContext.GetEntityReader(ExportEntityType.CONST_PASS_SET_DEF_DIC_VAL))
                        {
                            while (reader.Read())
                            {
                                if (!reader.Name.Equals("dictVal"))
                                {
                                    continue;
                                }

                                var dictVal = XElement.Load(reader.ReadSubtree());

                                try
                                {
                                    // Pass category values are skipped. Only id and passSetId are
                                    // copied; every other attribute of the source element is
                                    // dropped.
                                    if (dictVal.GetInt("attributeId") == PassCategoryAttributeId)
                                    {
                                        continue;
                                    }

                                    // Example: an exported dictVal with id 57 and attributeId 2
                                    // yields a dictVal with id 57 and passSetId 1.
                                    new XElement("dictVal",
                                            new XAttribute("id", dictVal.GetInt("id")),
                                            new XAttribute("passSetId", (int) PassSetDefEnum.Const))
                                        .WriteTo(writer);
                                }
                                catch (Exception ex)
                                {
                                    // The entity type named in the exception tells which of the
                                    // three sources failed.
                                    var lineInfo = (IXmlLineInfo) reader;
                                    throw new ImportException(ex,
                                        ExportEntityType.CONST_PASS_SET_DEF_DIC_VAL.ToString(), dictVal)
                                    {
                                        LineNumber = lineInfo.LineNumber,
                                        LinePosition = lineInfo.LinePosition
                                    };
                                }
                            }
                        }

                        // Для {@link ExportEntityType#TEMP_PASS_SET_DEF_DIC_VAL} вручную вставляем данные  
                        using (var reader = _importContext.GetEntityReader(ExportEntityType.TEMP_PASS_SET_DEF_DIC_VAL))
                        {
                            while (reader.Read())
                            {
                                if (!reader.Name.Equals("dictVal"))
                                {
                                    continue;
                                }

                                var dictVal = XElement.Load(reader.ReadSubtree());

                                try
                                {
                                    if (dictVal.GetInt("attributeId") == PassCategoryAttributeId)
                                    {
                                        continue;
                                    }

                                    // Same copy as for the constant set, tagged with passSetId 2.
                                    new XElement("dictVal",
                                            new XAttribute("id", dictVal.GetInt("id")),
                                            new XAttribute("passSetId", (int) PassSetDefEnum.Temp))
                                        .WriteTo(writer);
                                }
                                catch (Exception ex)
                                {
                                    var lineInfo = (IXmlLineInfo) reader;
                                    throw new ImportException(ex,
                                        ExportEntityType.TEMP_PASS_SET_DEF_DIC_VAL.ToString(), dictVal)
                                    {
                                        LineNumber = lineInfo.LineNumber,
                                        LinePosition = lineInfo.LinePosition
                                    };
                                }
                            }
                        }

                        // Для {@link ExportEntityType#ONCE_PASS_SET_DEF_DIC_VAL} вручную вставляем данные                        
                        using (var reader = _importContext.GetEntityReader(ExportEntityType.ONCE_PASS_SET_DEF_DIC_VAL))
                        {
                            while (reader.Read())
                            {
                                if (!reader.Name.Equals("dictVal"))
                                {
                                    continue;
                                }

                                var dictVal = XElement.Load(reader.ReadSubtree());

                                try
                                {
                                    if (dictVal.GetInt("attributeId") == PassCategoryAttributeId)
                                    {
                                        continue;
                                    }

                                    // Tagged with passSetId 4; the enum values are 1, 2 and 4, not
                                    // consecutive.
                                    new XElement("dictVal",
                                            new XAttribute("id", dictVal.GetInt("id")),
                                            new XAttribute("passSetId", (int) PassSetDefEnum.Once))
                                        .WriteTo(writer);
                                }
                                catch (Exception ex)
                                {
                                    var lineInfo = (IXmlLineInfo) reader;
                                    throw new ImportException(ex,
                                        ExportEntityType.ONCE_PASS_SET_DEF_DIC_VAL.ToString(), dictVal)
                                    {
                                        LineNumber = lineInfo.LineNumber,
                                        LinePosition = lineInfo.LinePosition
                                    };
                                }
                            }
                        }

                        // All three sources end up under one dictValList. An id present in more
                        // than one source is written once per source, each time with a different
                        // passSetId.
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                        writer.Close();
                    }
                },
                token);
        }
        
        #region Реализация IResettableContext
        
        public void ResetContext()
        {
            // Zeroing lets the next run number its generated values just above the new import's
            // largest id. DefaultReturnReasonId reads 0 until the system step runs again.
            MaxDictValId = 0;
            DefaultReturnReasonId = 0;
        }
        
        #endregion
    }
}
