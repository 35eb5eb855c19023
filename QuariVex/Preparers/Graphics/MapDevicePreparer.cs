/*
 * Copies exported plan-device elements into a new mapDeviceList document. For each device it looks
 * up a new sdn from the old SUBDEVID, turns the ORIENTATION code into a ROTATION attribute, and
 * records the MDEV_ID of every device it writes. The driver context must already hold the
 * old-to-new sdn mapping when PrepareMapDevices runs. InsertedMapDeviceIdList is complete only
 * after that step has finished. ResetContext empties the recorded ids between runs. A failure on a
 * device is rethrown as ImportException with the element and the reader position.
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

namespace QuariVex.Preparers.Graphics
{
    /// <summary>
    /// Remaps plan devices to new sdn values, converts orientation codes to degrees, and records
    /// the written device ids.
    /// </summary>
    public class MapDevicePreparer : IImportPreparer, IMapDeviceContext, IEntityContext
    {
        private readonly IImportContext _importContext;
        /// <summary>
        /// Supplies the old-to-new sdn lookup. A result of -1 means the sub-device has no new sdn.
        /// </summary>
        private readonly IDriverContext _driverContext;
        /// <summary>
        /// Filled in writing order. Nothing checks for repeats, so a repeated MDEV_ID in the input
        /// is recorded twice.
        /// </summary>
        private readonly List<int> _insertedMapDeviceIdList = new List<int>();

        public MapDevicePreparer(IImportContext importContext, IDriverContext driverContext)
        {
            _importContext = importContext;
            _driverContext = driverContext;
        }

        /// <summary>
        /// Returns the live list rather than a snapshot, so ResetContext also empties what a caller
        /// already holds.
        /// </summary>
        public IEnumerable<int> InsertedMapDeviceIdList => _insertedMapDeviceIdList;

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("PrepareMapDevices", PrepareMapDevicesAsync);
        }

        private async Task PrepareMapDevicesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Подготовка устройств планов");
            await Task.Run(() =>
            {
                using (var writer = _importContext.GetEntityWriter(ExportEntityType.MapDevice))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("mapDeviceList");
                    using (var reader = _importContext.GetEntityReader(ExportEntityType.MapDevice))
                    {
                        while (reader.Read())
                        {
                            if (!reader.Name.Equals("mapDevice")) continue;

                            var mapDevice = XElement.Load(reader.ReadSubtree());
                            try
                            {
                                // маппинг sdid sdn работает в разных БД в разных направлениях, в данном случае, от старого к новому
                                var sdn = _driverContext.GetNewSdnByOldSdn(mapDevice.GetInt("SUBDEVID"));
                                // Devices whose sub-device has no new sdn are dropped. They are
                                // neither written nor recorded.
                                if (sdn == -1) continue;
                                // The new sdn is added as its own attribute. SUBDEVID stays on the
                                // element unchanged.
                                mapDevice.SetAttributeValue("sdn", sdn);

                                var orientation = mapDevice.GetString("ORIENTATION");
                                // For example, "4" gives ROTATION 90, while "9" or "x" give an
                                // empty ROTATION. ORIENTATION itself is left on the element.
                                if (!string.IsNullOrEmpty(orientation) && int.TryParse(orientation, out var orient))
                                {
                                    int rotation = -1;
                                    // Codes 1–8 map to a rotation in degrees. Any other number, a
                                    // non-number or an empty value gives an empty ROTATION.
                                    switch (orient)
                                    {
                                        case 1: { rotation = 0; break; }
                                        case 2: { rotation = 180; break; }
                                        case 3: { rotation = 270; break; }
                                        case 4: { rotation = 90; break; }
                                        case 5: { rotation = 45; break; }
                                        case 6: { rotation = 135; break; }
                                        case 7: { rotation = 225; break; }
                                        case 8: { rotation = 315; break; }
                                    }
                                    // -1 serves as the no-match marker because no code maps to it.
                                    // The cast to object lets the conditional choose between an
                                    // int and an empty string.
                                    mapDevice.SetAttributeValue("ROTATION", rotation != -1 ? (object) rotation : string.Empty);
                                }
                                else
                                {
                                    // This branch ensures that every written device carries a
                                    // ROTATION attribute, even when ORIENTATION is missing or
                                    // empty.
                                    mapDevice.SetAttributeValue("ROTATION", string.Empty);
                                }

                                mapDevice.WriteTo(writer);

                                // Records only devices actually written, for later steps that read
                                // InsertedMapDeviceIdList.
                                _insertedMapDeviceIdList.Add(mapDevice.GetInt("MDEV_ID"));
                            }
                            catch (Exception ex)
                            {
                                // Line info comes from the outer reader, which has already moved
                                // past the device's content.
                                var lineInfo = (IXmlLineInfo) reader;
                                throw new ImportException(ex, ExportEntityType.MapDevice.ToString(), mapDevice)
                                {
                                    LineNumber = lineInfo.LineNumber,
                                    LinePosition = lineInfo.LinePosition
                                };
                            }
                        }
                    }

                    // Closes the mapDeviceList wrapper. This is reached only if no device threw,
                    // so the recorded ids then match the written devices.
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Close();
                }
            }, token);
        }

        /// <summary>
        /// Clears the recorded ids, so a repeated run does not accumulate devices from the previous
        /// one.
        /// </summary>
        public void ResetContext()
        {
            _insertedMapDeviceIdList.Clear();
        }
    }
}
