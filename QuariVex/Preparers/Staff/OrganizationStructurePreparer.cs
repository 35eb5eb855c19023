/*
 * Normalises exported organisations and their departments, and records the workplace path of each
 * department for later lookups. The single operation makes two passes. The first reads the
 * organisation structure export; each org and each of its direct child elements gets parent and
 * attribute ids, a default name when blank, workplace parts and an upper-case name. The second
 * reads the report export, and there only the child elements are treated this way. Both passes
 * raise the dictionary value context's MaxDictValId to the largest id seen and fill the map that
 * GetWorkplace reads and ResetContext empties, so lookups return data only after the operation has
 * run.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using VersionConverter.Common;
using System.Xml;
using System.Xml.Linq;
using QuariVex.Interfaces;
using QuariVex.Interfaces.Contexts;

namespace QuariVex.Preparers.Staff
{
    public class OrganizationStructurePreparer : IImportPreparer, IOrganizationStructureContext, IEntityContext
    {
        #region Constants

        /// <summary>
        /// Fallback names written by UpdateInfo when a node's name is empty or whitespace.
        /// </summary>
        private const string DefaultOrgName = "Организация не указана";
        private const string DefaultDepName = "Подразделение не указано";

        /// <summary>
        /// Written as the attributeId of organisation and department nodes respectively.
        /// </summary>
        private const int OrgAttributeId = 7;
        private const int DepAttributeId = 6;

        #endregion

        private enum OrganizationNodeType
        {
            Organization,
            Department
        }

        #region Private Fields

        private readonly IImportContext _importContext;
        private readonly IDictionaryValueContext _dictValContext;
        /// <summary>
        /// Maps a department id to its "org\dep" workplace path; SaveWorkplace fills it,
        /// GetWorkplace reads it and ResetContext empties it. A later entry for the same id
        /// replaces the earlier one.
        /// </summary>
        private readonly Dictionary<int, string> _departmentIdWorkplaceMap = new Dictionary<int, string>();

        #endregion

        /// <summary>
        /// Конструктор OrganizationStructurePreparer
        /// </summary>
        public OrganizationStructurePreparer(IImportContext importContext, IDictionaryValueContext dictValContext)
        {
            _importContext = importContext;
            _dictValContext = dictValContext;
        }

        #region IImportPreparer Members

        /// <summary>
        /// Подготовка данных для экспорта
        /// </summary>
        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)>
            GetOperationsHandlers()
        {
            yield return ("PrepareOrganizationStructure", PrepareOrganizationStructureAsync);
        }

        #endregion

        #region IOrganizationStructureContext Members

        /// <summary>
        /// Получить рабочее место
        /// </summary>
        public string GetWorkplace(int departmentId)
        {
            string workplace;
            // Unknown ids give an empty string rather than null, and so does every id before the
            // operation has run or after ResetContext.
            return _departmentIdWorkplaceMap.TryGetValue(departmentId, out workplace) ? workplace : string.Empty;
        }

        #endregion

        #region Private Methods

        private async Task PrepareOrganizationStructureAsync(
            DbConnection connection,
            IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Подготовка структуры организации");

            await Task.Run(() =>
            {
                // читаем данные из экспортированных файлов
                using (var writer = _importContext.GetEntityWriter(ExportEntityType.OrganizationStructure))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("orgList");

                    using (var reader = _importContext.GetEntityReader(ExportEntityType.OrganizationStructure))
                    {
                        while (reader.Read())
                        {
                            if (reader.Name.Equals("org"))
                            {
                                // обработка узла организации
                                var orgEl = XElement.Load(reader.ReadSubtree());
                                try
                                {
                                    // The organisation is normalised before its departments, so a
                                    // blank org name has already been replaced by the default when
                                    // the departments copy it into WORKPLACEORG.
                                    UpdateInfo(orgEl, OrganizationNodeType.Organization);

                                    // Organisation and department ids share one maximum; for
                                    // example, ids 3, 12 and 8 leave MaxDictValId at 12 unless it
                                    // was already higher.
                                    _dictValContext.MaxDictValId = Math.Max(
                                        _dictValContext.MaxDictValId, 
                                        XmlHelper.GetInt(orgEl, "id"));
                                }
                                catch (Exception ex)
                                {
                                    var lineInfo = (IXmlLineInfo)reader;
                                    throw new ImportException(ex, ExportEntityType.OrganizationStructure.ToString(),
                                        orgEl)
                                    {
                                        LineNumber = lineInfo.LineNumber,
                                        LinePosition = lineInfo.LinePosition
                                    };
                                }

                                // обработка узлов подразделений текущей организации
                                foreach (var depEl in orgEl.Elements())
                                {
                                    // Every direct child element of the org is treated as a
                                    // department whatever its name; deeper descendants are not
                                    // visited.
                                    try
                                    {
                                        UpdateInfo(depEl, OrganizationNodeType.Department);
                                        SaveWorkplace(depEl);

                                        _dictValContext.MaxDictValId = Math.Max(
                                            _dictValContext.MaxDictValId, 
                                            XmlHelper.GetInt(depEl, "id"));
                                    }
                                    catch (Exception ex)
                                    {
                                        // The reader already stands past the whole org element, so
                                        // a department error is reported at the org's position,
                                        // not the department's.
                                        var lineInfo = (IXmlLineInfo)reader;
                                        throw new ImportException(ex, ExportEntityType.OrganizationStructure.ToString(),
                                            depEl)
                                        {
                                            LineNumber = lineInfo.LineNumber,
                                            LinePosition = lineInfo.LinePosition
                                        };
                                    }
                                }

                                // The org is written only after all its departments were updated,
                                // so the output carries the added attributes at both levels.
                                orgEl.WriteTo(writer);
                            }
                        }
                    }

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Close();
                }

                // читаем подразделения для отчетов
                using (var writer = _importContext.GetEntityWriter(ExportEntityType.OrgReports))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("orgList");

                    using (var reader = _importContext.GetEntityReader(ExportEntityType.OrgReports))
                    {
                        while (reader.Read())
                        {
                            if (reader.Name.Equals("org"))
                            {
                                // In the report export the org element itself is not passed to
                                // UpdateInfo. Its departments therefore copy the org name as read,
                                // with no default applied, and the org is written without parentId
                                // or attributeId.
                                var orgEl = XElement.Load(reader.ReadSubtree());
                                foreach (var depEl in orgEl.Elements())
                                {
                                    try
                                    {
                                        UpdateInfo(depEl, OrganizationNodeType.Department);
                                        // If a department id also appeared in the first pass, this
                                        // entry replaces its workplace path.
                                        SaveWorkplace(depEl);

                                        _dictValContext.MaxDictValId = Math.Max(
                                            _dictValContext.MaxDictValId, 
                                            XmlHelper.GetInt(depEl, "id"));
                                    }
                                    catch (Exception ex)
                                    {
                                        var lineInfo = (IXmlLineInfo)reader;
                                        throw new ImportException(ex, ExportEntityType.OrgReports.ToString(), depEl)
                                        {
                                            LineNumber = lineInfo.LineNumber,
                                            LinePosition = lineInfo.LinePosition
                                        };
                                    }
                                }

                                orgEl.WriteTo(writer);
                            }
                        }
                    }

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Close();
                }
            }, token);
        }

        private void SaveWorkplace(XElement dep)
        {
            // Joins the two parts set by UpdateInfo with a backslash; for an org "Head Office" and
            // a department "Sales" the stored value is "Head Office\Sales".
            _departmentIdWorkplaceMap[XmlHelper.GetInt(dep, "id")] =
                XmlHelper.GetString(dep, "WORKPLACEORG") + @"\" + XmlHelper.GetString(dep, "WORKPLACEDEP");
        }

        /// <summary>
        /// Adds the derived attributes to one node in place; only the node type passed by the
        /// caller decides which branch is taken.
        /// </summary>
        private static void UpdateInfo(XElement node, OrganizationNodeType organizationNodeType)
        {
            // добавление parentId и attributeId для всех подразделений
            if (organizationNodeType == OrganizationNodeType.Department)
            {
                if (node.Parent != null)
                {
                    // A department's parentId is the id of its containing org, while an
                    // organisation gets parentId 0 instead.
                    node.SetAttributeValue("parentId", XmlHelper.GetInt(node.Parent, "id"));
                }

                node.SetAttributeValue("attributeId", DepAttributeId);
            }
            else
            {
                node.SetAttributeValue("parentId", 0);
                node.SetAttributeValue("attributeId", OrgAttributeId);
            }

            // если в подразделении нет имени, добавляем Подразделение не указано
            if (string.IsNullOrWhiteSpace(XmlHelper.GetString(node, "name")))
            {
                // The default is applied before the workplace parts and upName are computed, so
                // both of them use it.
                node.SetAttributeValue(
                    "name",
                    organizationNodeType == OrganizationNodeType.Department ? DefaultDepName : DefaultOrgName);
            }

            // заполняем рабочее место
            if (organizationNodeType == OrganizationNodeType.Department)
            {
                if (node.Parent != null)
                {
                    node.SetAttributeValue("WORKPLACEORG", XmlHelper.GetString(node.Parent, "name"));
                }

                node.SetAttributeValue("WORKPLACEDEP", XmlHelper.GetString(node, "name"));
            }
            else
            {
                node.SetAttributeValue("WORKPLACEORG", XmlHelper.GetString(node, "name"));
                // An organisation's department part is empty; only departments are stored in the
                // workplace map.
                node.SetAttributeValue("WORKPLACEDEP", string.Empty);
            }

            // переводим имя подразделения в верхний регистр
            var name = XmlHelper.GetString(node, "name");
            // ToUpper uses the current culture; name is set here because blank names were replaced
            // above.
            node.SetAttributeValue("upName", name.ToUpper());
        }

        public void ResetContext()
        {
            // Only the workplace map is cleared; MaxDictValId in the dictionary value context
            // keeps its raised value.
            _departmentIdWorkplaceMap.Clear();
        }

        #endregion
    }
}
