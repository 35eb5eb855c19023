/*
 * Rewrites photo identification display settings for import by replacing each setting's sdn and
 * profileId with the new ids returned by the driver and operator profile contexts. Records are
 * streamed one photoIdSettings element at a time into a new photoIdentificationList document, and
 * a setting whose mapped sdn is -1 is dropped rather than written.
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
    public class PhotoIdentificationPreparer : IImportPreparer
    {
        private readonly IImportContext _importContext;

        private readonly IDriverContext _driverContext;

        private readonly IOperatorProfileContext _operProfileContext;

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="importContext">Контекст выгрузки.</param>
        /// <param name="driverContext">Контекст драйверов.</param>
        /// <param name="operProfileContext">Контекст профилей операторов.</param>
        public PhotoIdentificationPreparer(IImportContext importContext, IDriverContext driverContext, IOperatorProfileContext operProfileContext)
        {
            _importContext = importContext;
            _driverContext = driverContext;
            _operProfileContext = operProfileContext;
        }

        /// <summary>
        /// Возвращает обработчики сущностей.
        /// </summary>
        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            yield return ("PreparePhotoIdentification", PreparePhotoIdentificationAsync);
        }

        private async Task PreparePhotoIdentificationAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Подготовка настроек отображения форм фотоидентификации");
            // Runs on the thread pool; the token can only stop the task before it starts, since
            // the loop never checks it.
            await Task.Run(() =>
            {
                using (var writer = _importContext.GetEntityWriter(ExportEntityType.PhotoIdentification))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("photoIdentificationList");
                    using (var reader = _importContext.GetEntityReader(ExportEntityType.PhotoIdentification))
                    {
                        while (reader.Read())
                        {
                            // Only photoIdSettings elements are copied; every other node in the
                            // source is skipped.
                            if (reader.Name.Equals("photoIdSettings"))
                            {
                                var node = XElement.Load(reader.ReadSubtree());
                                try
                                {
                                    var newSdn = _driverContext.GetNewSdnByOldSdn(XmlHelper.GetInt(node, "sdn"));
                                    // A mapped sdn of -1 drops the setting: continue skips the
                                    // write and moves the reader on to the next node.
                                    if (newSdn == -1)
                                    {
                                        continue;
                                    }

                                    node.SetAttributeValue("sdn", newSdn);

                                    var currentProfileId = XmlHelper.GetInt(node, "profileId");
                                    // The profile id is written as the context returns it, without
                                    // the -1 test applied to sdn.
                                    var newProfileId = _operProfileContext.GetNewProfileId(currentProfileId);
                                    node.SetAttributeValue("profileId", newProfileId);

                                    node.WriteTo(writer);
                                }
                                catch (Exception ex)
                                {
                                    // Reports the failing record with the outer reader's position,
                                    // which after loading is at the end of that element.
                                    var lineInfo = (IXmlLineInfo)reader;
                                    throw new ImportException(ex, ExportEntityType.PhotoIdentification.ToString(), node)
                                    {
                                        LineNumber = lineInfo.LineNumber,
                                        LinePosition = lineInfo.LinePosition,
                                    };
                                }
                            }
                        }
                    }
                    // Closes the root; a source with no matching settings still yields an empty
                    // photoIdentificationList.
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Close();
                }
            }, token);
        }
    }
}
