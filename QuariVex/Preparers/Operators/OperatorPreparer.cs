/*
 * Reads the exported operator elements, renumbers them so they can sit beside a moved
 * administrator entry, and later writes them back out with a generated administrator name.
 * GetOperationsHandlers hands out two named steps, preparation then saving; saving writes whatever
 * _operators and _newAdminOperName hold, so it relies on preparation having run. Preparation maps
 * each operator's profile id through the profile context, so the profile step must have filled
 * that map first. Operators exposes the same XElement instances, so edits other preparers make to
 * them appear in the saved output if saving runs after those edits.
 */
using QuariVex.Interfaces;
using QuariVex.Interfaces.Contexts;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using VersionConverter.Common;

namespace QuariVex.Preparers.Operators
{
    public class OperatorPreparer : IImportPreparer, IOperatorContext
    {
        /// <summary>
        /// The id that marks the administrator entry in the source data; operators with any other
        /// id are shifted.
        /// </summary>
        private const int DefaultAdminOperId = 1;
        /// <summary>
        /// Base for the generated administrator name; numeric suffixes are added until it matches
        /// no imported operator name.
        /// </summary>
        private const string DefaultAdminOperName = "q";

        private readonly IImportContext _importContext;
        private readonly IOperatorProfileContext _operProfileContext;

        private string _newAdminOperName;
        /// <summary>
        /// Replaced with a fresh list at the start of each preparation, so a repeated run does not
        /// accumulate operators.
        /// </summary>
        private List<XElement> _operators = new List<XElement>();

        public OperatorPreparer(IImportContext importContext, IOperatorProfileContext operProfileContext)
        {
            _importContext = importContext;
            _operProfileContext = operProfileContext;
        }

        public IEnumerable<XElement> Operators => _operators;

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("PrepareOperators", PrepareOperatorsAsync);
            yield return ("SavePreparedOperators", SavePreparedOperatorsAsync);
        }

        private async Task SavePreparedOperatorsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Сохранение подготовленных операторов");
            await Task.Run(() =>
            {
                using (var operWriter = _importContext.GetEntityWriter(ExportEntityType.Operators))
                {
                    operWriter.WriteStartDocument();
                    operWriter.WriteStartElement("operList");
                    foreach (var oper in Operators)
                    {
                        oper.WriteTo(operWriter);
                    }

                    // Written after all operators as a sibling element inside operList; it has no
                    // text if preparation never set the name.
                    new XElement("newAdminOperatorName", _newAdminOperName).WriteTo(operWriter);

                    operWriter.WriteEndElement();
                    operWriter.WriteEndDocument();
                    operWriter.Close();
                }
            }, token);
        }

        private async Task PrepareOperatorsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Подготовка операторов");
            await Task.Run(() =>
            {
                using (var reader = _importContext.GetEntityReader(ExportEntityType.Operators))
                {
                    // Starts at 99, so with no larger shifted id the moved administrator gets 100.
                    var maxId = 99;
                    XElement adminOper = null;
                    var operatorNames = new List<string>();
                    _operators = new List<XElement>();
                    while (reader.Read())
                    {
                        if (!reader.Name.Equals("oper")) continue;

                        var oper = XElement.Load(reader.ReadSubtree());
                        _operators.Add(oper);
                        try
                        {
                            var operId = oper.GetInt("id");
                            // The raw id is counted here too, before any shift.
                            maxId = Math.Max(maxId, operId);

                            // GetNewProfileId indexes a dictionary, so a profile id the profile
                            // step did not read throws, and the catch below reports it as an
                            // ImportException.
                            oper.SetAttributeValue("profileId", _operProfileContext.GetNewProfileId(oper.GetInt("profileId")));

                            operatorNames.Add(oper.GetString("name"));

                            // Any id other than 1 is shifted by 100. Id 1 with level 99 keeps its
                            // id and gains hasAtdProLogin. Id 1 with another level becomes the
                            // element to move, and if several qualify, the last one read wins.
                            if (operId != DefaultAdminOperId)
                            {
                                // Example: ids 1, 5 and 12 become 1, 105 and 112, leaving maxId at
                                // 112.
                                operId += 100; // inc for link by new adm id
                                oper.SetAttributeValue("id", operId);
                                maxId = Math.Max(maxId, operId);
                            }
                            else if (oper.GetInt("level") == 99)
                            {
                                oper.SetAttributeValue("hasAtdProLogin", true);
                            }
                            else
                            {
                                adminOper = oper;
                            }
                        }
                        catch (Exception ex)
                        {
                            // The reader is cast to IXmlLineInfo so the error can carry the
                            // position reached in the source document.
                            var lineInfo = (IXmlLineInfo) reader;
                            throw new ImportException(ex, ExportEntityType.Operators.ToString(), oper)
                            {
                                LineNumber = lineInfo.LineNumber,
                                LinePosition = lineInfo.LinePosition
                            };
                        }
                    }

                    // Runs only after every id is known, so the moved administrator gets one past
                    // the highest; in the example above it becomes 113.
                    adminOper?.SetAttributeValue("id", ++maxId);

                    var adminOperName = DefaultAdminOperName;
                    int suffix = 2;
                    // List.Contains compares names exactly, including case. Example: with
                    // operators named "q" and "q2", the loop tries "q2" and stops at "q3".
                    while (operatorNames.Contains(adminOperName))
                    {
                        adminOperName = $"{DefaultAdminOperName}{suffix}";
                        suffix++;
                    }

                    _newAdminOperName = adminOperName;
                }
            }, token);
        }
    }
}
