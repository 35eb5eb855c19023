/*
 * Streams person records into the output, unchanged except for a blank CORP_CODE, and caches each
 * person's full name and workplace by PERSONID while doing so. The cache answers GetPersonInfo,
 * which the pass preparation calls for its PIN change messages. It stays empty until
 * PreparePersons has run, and ResetContext empties it again.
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
    public class PersonPreparer : IImportPreparer, IPersonContext, IEntityContext
    {
        /// <summary>
        /// The same placeholder the pass preparation substitutes for a blank CORP_CODE.
        /// </summary>
        private const string EmptyCorpCodeValue = "Пусто";

        private readonly IImportContext _importContext;

        private readonly IOrganizationStructureContext _orgStructureContext;

        /// <summary>
        /// Filled only by PreparePersons; a repeated PERSONID keeps the values of its last record.
        /// </summary>
        private readonly Dictionary<int, PersonInfo> _personInfoMap = new Dictionary<int, PersonInfo>();

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="importContext">Контекст выгрузки.</param>
        /// <param name="orgStructureContext">Контекст орг. структуры.</param>
        public PersonPreparer(IImportContext importContext, IOrganizationStructureContext orgStructureContext)
        {
            _importContext = importContext;
            _orgStructureContext = orgStructureContext;
        }

        /// <summary>
        /// Возвращает обработчики сущностей.
        /// </summary>
        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            yield return ("PreparePersons", PreparePersonsAsync);
        }

        public PersonInfo GetPersonInfo(int personId)
        {
            // Returns null for an unknown id, including before the cache is filled or after it is
            // reset.
            if (!_personInfoMap.TryGetValue(personId, out var personInfo))
            {
                return null;
            }
            return personInfo;
        }

        private async Task PreparePersonsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Подготовка персон");
            await Task.Run(() =>
            {
                using (var writer = _importContext.GetEntityWriter(ExportEntityType.Person))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("personList");
                    using (var reader = _importContext.GetEntityReader(ExportEntityType.Person))
                    {
                        // Reads node by node and loads each person element whole; the source root
                        // and any other elements are not copied, the output gets its own
                        // personList root.
                        while (reader.Read())
                        {
                            if (reader.Name.Equals("person"))
                            {
                                var node = XElement.Load(reader.ReadSubtree());
                                try
                                {
                                    if (string.IsNullOrWhiteSpace(XmlHelper.GetString(node, "CORP_CODE")))
                                    {
                                        node.SetAttributeValue("CORP_CODE", EmptyCorpCodeValue);
                                    }
                                    // The node is written before its fields are parsed, so a
                                    // failure below still leaves this person in the output before
                                    // the exception propagates.
                                    node.WriteTo(writer);

                                    var personId = XmlHelper.GetInt(node, "PERSONID");
                                    var depId = XmlHelper.GetInt(node, "DEPID");
                                    // Workplace comes from the org structure context by DEPID and
                                    // is stored as given.
                                    var workplace = _orgStructureContext.GetWorkplace(depId);
                                    var name = XmlHelper.GetString(node, "NAME");
                                    var firstName = XmlHelper.GetString(node, "FIRSTNAME");
                                    var secondName = XmlHelper.GetString(node, "SECONDNAME");
                                    var tableNumber = XmlHelper.GetString(node, "TABLENO");
                                    // For example NAME "A", FIRSTNAME "B", SECONDNAME "C" and
                                    // TABLENO "7" give "A B C (табельный №: 7)".
                                    var fullName = name + " " + firstName + " " + secondName + " (табельный №: " + tableNumber + ")";
                                    _personInfoMap[personId] = new PersonInfo(fullName, workplace);
                                }
                                catch (Exception ex)
                                {
                                    // Line info comes from the outer reader, which after loading
                                    // the subtree stands at the end of the failing person element.
                                    var lineInfo = (IXmlLineInfo)reader;
                                    throw new ImportException(ex, ExportEntityType.Person.ToString(), node)
                                    {
                                        LineNumber = lineInfo.LineNumber,
                                        LinePosition = lineInfo.LinePosition,
                                    };
                                }
                            }
                        }
                    }
                    
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Close();
                }
            }, token);
        }

        /// <summary>
        /// Сбрасывает закешированные настройки.
        /// </summary>
        public void ResetContext()
        {
            // Clears the cache, so every lookup returns null until persons are prepared again.
            _personInfoMap.Clear();
        }
    }
}
