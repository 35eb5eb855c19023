/*
 * Rewrites the global parameters entity. It reads each param element through the import context's
 * reader, recomputes the PROTFLAGS attribute from PROTMODE, derives a GSMPORT attribute from the
 * result, and writes the element into a new globParams document through the matching writer. Its
 * single named step is exposed through GetOperationsHandlers, and the work runs inside Task.Run
 * with the caller's token. A failure while handling one element is wrapped in ImportException
 * together with that element and the reader's current line and position.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using QuariVex.Interfaces;
using VersionConverter.Common;

namespace QuariVex.Preparers.Common
{
    public class GlobalParamsPreparer : IImportPreparer
    {
        private readonly IImportContext _importContext;

        public GlobalParamsPreparer(
            IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)>
            GetOperationsHandlers()
        {
            yield return ("PrepareGlobalParams", PrepareGlobalParamsAsync);
        }

        private async Task PrepareGlobalParamsAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Подготовка глобальных параметров");

            await Task.Run(() =>
            {
                // Записываем глобальные параметры
                using var writer = _importContext.GetEntityWriter(ExportEntityType.GlobalParams);

                writer.WriteStartDocument();
                writer.WriteStartElement("globParams");

                // Глобальные параметры
                using var reader = _importContext.GetEntityReader(ExportEntityType.GlobalParams);

                while (reader.Read())
                {
                    // Nodes not named param are never copied, so the root and any other elements
                    // of the source are dropped from the output.
                    if (!reader.Name.Equals("param")) continue;

                    var globalParam = XElement.Load(reader.ReadSubtree());

                    try
                    {
                        var protFlags = XmlHelper.GetInt(globalParam, "PROTFLAGS");
                        var protMode = XmlHelper.GetInt(globalParam, "PROTMODE");

                        // In mode 0 the low three bits are set and only the low byte is kept, e.g.
                        // 0x1234 becomes 0x1237 and then 0x37. In mode 2 only bits 3 to 5 survive,
                        // e.g. 0x3F becomes 0x38. Any other mode leaves the flags as read.
                        switch (protMode)
                        {
                            case 0:
                                protFlags = (protFlags | 0x07) &
                                            byte.MaxValue;
                                break;
                            case 2:
                                protFlags &= 0x38;
                                break;
                        }

                        // Keeps the high byte and the low three bits, e.g. 0x3F8 gives 0x300.
                        // After mode 0 this is always 0x07, and after mode 2 it is always 0.
                        var gsmPortProtFlags =
                            protFlags & 0xFF07;

                        // SetAttributeValue overwrites an existing PROTFLAGS or GSMPORT attribute
                        // and adds it if absent. The element is then written with both updated
                        // values.
                        globalParam.SetAttributeValue("PROTFLAGS", protFlags);
                        globalParam.SetAttributeValue("GSMPORT", gsmPortProtFlags);
                        globalParam.WriteTo(writer);
                    }
                    catch (Exception e)
                    {
                        // Reports the position the outer reader has reached, so the error points
                        // at the failing param in the source file.
                        IXmlLineInfo lineInfo = (IXmlLineInfo)reader;
                        throw new ImportException(e, ExportEntityType.GlobalParams.ToString(), globalParam)
                        {
                            LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition
                        };
                    }
                }

                // The root is closed only after all params are written; the using declarations
                // then dispose the reader and writer.
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Close();
            }, token);
        }
    }
}
