/*
 * Collapses per-pass-type numbering settings from the export into three combined values and writes
 * them as a small settings document. Its single operation first reads every setting element and
 * adds passType multiplied by each of numerationOn, year and autoReset to its own sum. Only after
 * the reader is finished does it open the writer and emit the three sums as children of
 * passNumerationSettings. When the context has no reader for this entity, nothing is written at
 * all.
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

namespace QuariVex.Preparers.Staff
{
    public class PassNumerationSettingsPreparer : IImportPreparer
    {
        private readonly IImportContext _importContext;

        /// <summary>
        /// Конструктор PassNumerationSettingsPreparer
        /// </summary>
        public PassNumerationSettingsPreparer(IImportContext importContext)
        {
            _importContext = importContext;
        }

        #region IImportPreparer Members

        /// <summary>
        /// Подготовка данных для экспорта
        /// </summary>
        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)>
            GetOperationsHandlers()
        {
            yield return ("PreparePassNumerationSettings", PreparePassNumerationSettingsAsync);
        }

        #endregion

        #region Private Methods

        private async Task PreparePassNumerationSettingsAsync(
            DbConnection connection,
            IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Подготовка настроек автонумерации пропусков");

            await Task.Run(() =>
            {
                // The sums start at zero, so an input with no setting elements produces three zero
                // values.
                var autoPassNumber = 0;
                var autoPassNumWithYear = 0;
                var autoPassNumClear = 0;

                var reader = _importContext.GetEntityReader(ExportEntityType.PassNumerationSettings);
                // A missing export is not an error: the task ends before any writer is opened.
                if (reader == null) return;

                using (reader)
                {
                    while (reader.Read())
                    {
                        if (reader.Name.Equals("setting"))
                        {
                            var setting = XElement.Load(reader.ReadSubtree());
                            try
                            {
                                var passType = XmlHelper.GetInt(setting, "passType");
                                var numerationOn = XmlHelper.GetInt(setting, "numerationOn");
                                var year = XmlHelper.GetInt(setting, "year");
                                var autoReset = XmlHelper.GetInt(setting, "autoReset");

                                // Each flag gates its pass type's contribution; for pass types 1,
                                // 2 and 4 with numerationOn 1, 0 and 1, autoPassNumber ends up 1 +
                                // 0 + 4 = 5. A pass type listed twice is added twice.
                                autoPassNumber += passType * numerationOn;
                                autoPassNumWithYear += passType * year;
                                autoPassNumClear += passType * autoReset;
                            }
                            catch (Exception ex)
                            {
                                // Line information comes from the outer reader after the setting
                                // was loaded, so it points near the end of that element.
                                var lineInfo = (IXmlLineInfo)reader;
                                throw new ImportException(ex, ExportEntityType.PassNumerationSettings.ToString(),
                                    setting)
                                {
                                    LineNumber = lineInfo.LineNumber,
                                    LinePosition = lineInfo.LinePosition
                                };
                            }
                        }
                    }
                }

                using (var writer = _importContext.GetEntityWriter(ExportEntityType.PassNumerationSettings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("passNumerationSettings");

                    // Each sum is written as a child element holding the integer as its text.
                    new XElement("autoPassNumber", autoPassNumber).WriteTo(writer);
                    new XElement("autoPassNumWithYear", autoPassNumWithYear).WriteTo(writer);
                    new XElement("autoPassNumClear", autoPassNumClear).WriteTo(writer);

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Close();
                }
            }, token);
        }

        #endregion
    }
}
