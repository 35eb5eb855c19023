/*
 * Imports scenarios as devices in driver.devices, placing each one under the driver instance whose
 * driver_type_id is 5. The instance id and its root device (device_type_id 0) are looked up once,
 * cached in static fields and written into fixed parameters before the XML is read. Only the
 * number, name and optional shortcut vary per script. A non-empty shortcut attribute becomes a
 * small SpecificParams XML document stored as text.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Npgsql;
using NpgsqlTypes;
using VersionConverter.Common;
using EntityType = VersionConverter.Common.ExportEntityType;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Scripts
{
    /// <summary>
    /// Сценарии
    /// </summary>
    public class ScriptPart : IImportPart
    {
        /// <summary>
        /// Номер - идентификатор драйвера "Внешние команды"
        /// </summary>
        private static int? _scriptDriverDin;
        /// <summary>
        /// Sdn экземпляра
        /// Драйвера "Внешние команды"
        /// </summary>
        private static int? _scriptDriverSdn;
        /// <summary>
        /// Supplies the XML reader for exported scripts; set once in the constructor.
        /// </summary>
        private readonly IImportContext _importContext;

        /// <param name="importContext">Контекст импорта</param>
        public ScriptPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        /// <inheritdoc />
        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)>
            GetOperationsHandlers()
        {
            yield return ("ImportScripts", ImportScriptsAsync);
        }

        /// <summary>
        /// Загрузка сценариев
        /// </summary>
        private async Task ImportScriptsAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Импорт сценариев");
            // Each import looks up the "Внешние команды" instance of its own database.
            _scriptDriverDin = null;
            // The fields are static, so this reset affects every ScriptPart in the process, not
            // only this instance.
            _scriptDriverSdn = null;

            await Task.Run(() =>
            {
                // Each script becomes a device row. Only pSdn, pName and pSpecificParams change
                // per element; the rest are bound once below.
                const string sqlScript = @"insert into driver.devices
  (device_id,
   name,
   driver_instance_id,
   device_type_id,
   address,
   visible,
   active,
   parent_device_id,
   specific_params)
values
  (:pSdn,
   :pName,
   :pDin,
   :pDevType,
   :pAddress,
   :pVisible,
   :pIsActive,
   :pParent,
   :pSpecificParams)";

                using (var cmd = new NpgsqlCommand(sqlScript, (NpgsqlConnection) connection))
                {
                    var pSdn = cmd.Parameters.Add("pSdn", NpgsqlDbType.Integer);
                    var pName = cmd.Parameters.Add("pName", NpgsqlDbType.Varchar);
                    // Resolved once while the command is built, before any XML is read. A lookup
                    // failure here occurs outside the per-element try and is therefore not wrapped
                    // in ImportException.
                    cmd.Parameters.AddWithValue("pDin", NpgsqlDbType.Integer,
                        GetScriptDriverDin((NpgsqlConnection) connection));
                    // Every imported script gets this same device type, address 0, and the visible
                    // and active flags set.
                    cmd.Parameters.AddWithValue("pDevType", NpgsqlDbType.Integer, 46);
                    cmd.Parameters.AddWithValue("pAddress", NpgsqlDbType.Integer, 0);
                    cmd.Parameters.AddWithValue("pVisible", NpgsqlDbType.Boolean, true);
                    cmd.Parameters.AddWithValue("pIsActive", NpgsqlDbType.Boolean, true);
                    // The parent is the root device of the instance. Its lookup reuses the
                    // instance id cached by the previous call, so that query does not run twice.
                    cmd.Parameters.AddWithValue("pParent", NpgsqlDbType.Integer,
                        GetScriptDriverSdn((NpgsqlConnection) connection));
                    var pSpecificParams = cmd.Parameters.Add("pSpecificParams", NpgsqlDbType.Text);

                    using (var reader = _importContext.GetEntityReader(EntityType.Script))
                        while (reader.Read())
                        {
                            // Only script elements are loaded; the root, whitespace and other
                            // nodes are skipped.
                            if (!reader.Name.Equals("script")) continue;
                            var element = XElement.Load(reader.ReadSubtree());
                            try
                            {
                                // The script number becomes device_id; ScriptActionPart's
                                // script_device_id refers to these values.
                                pSdn.Value = XmlHelper.GetInt(element, "scNo");
                                pName.Value = XmlHelper.GetString(element, "name");

                                // A missing or empty shortcut attribute leaves specificParamsXml
                                // null, and the column gets SQL NULL.
                                XAttribute shortCutAttr = element.Attribute("shortcut");
                                XElement specificParamsXml = null;
                                // For shortcut="5" this builds a SpecificParams element holding a
                                // ShortCut element with type="Int32" and text 5. The value is not
                                // checked to be numeric here.
                                if (shortCutAttr != null && shortCutAttr.Value != "")
                                    specificParamsXml = new XElement("SpecificParams",
                                        new XElement("ShortCut",
                                            new XAttribute("type", "Int32"),
                                            shortCutAttr.Value
                                        )
                                    );

                                // The XML text is sent as it is to the text column.
                                pSpecificParams.Value =
                                    specificParamsXml != null
                                        ? specificParamsXml.ToString()
                                        : (object) DBNull.Value;
                                // One insert per script; a duplicate scNo fails here as the
                                // database reports it.
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception e)
                            {
                                // The position comes from the outer reader, which at this point
                                // sits at or just past the failing element.
                                var li = (IXmlLineInfo) reader;
                                throw new ImportException(e, EntityType.Script.ToString(), element)
                                {
                                    LineNumber = li.LineNumber,
                                    LinePosition = li.LinePosition
                                };
                            }
                        }
                }
            }, token);
        }

        /// <summary>
        /// Номер - идентификатор драйвера "Внешние команды" для создаваемого инстанса
        /// </summary>
        private static int GetScriptDriverDin(NpgsqlConnection connection)
        {
            // The value is cached in a static field, so it is looked up once per import.
            if (_scriptDriverDin.HasValue)
                return _scriptDriverDin.Value;

            // ExecuteScalar returns the first row's value, so several instances of type 5 yield
            // whichever comes first. With no rows it returns null and the (int) unboxing throws.
            const string sqlSelectDriverDin = "select driver_instance_id from driver.instances where driver_type_id = 5";
            using (var cmd = new NpgsqlCommand(sqlSelectDriverDin, connection))
                _scriptDriverDin = (int) cmd.ExecuteScalar();
            return _scriptDriverDin.Value;
        }

        /// <summary>
        /// Номер - идентификатор драйвера "Внешние команды" для создаваемого экземпляра
        /// </summary>
        private static int GetScriptDriverSdn(NpgsqlConnection connection)
        {
            // Cached statically like the instance id, so it is looked up once per import.
            if (_scriptDriverSdn.HasValue)
                return _scriptDriverSdn.Value;

            // Finds the instance's device with device_type_id 0, which serves as the parent of
            // every script device.
            const string sqlSelectDriverSdn =
                "select device_id from driver.devices where driver_instance_id = :pDeviceNo and device_type_id = 0";
            using (var cmd = new NpgsqlCommand(sqlSelectDriverSdn, connection))
            {
                // Calls the instance lookup, which fills the instance cache if it is empty, so the
                // order in which the two getters are called does not matter.
                cmd.Parameters.AddWithValue("pDeviceNo", NpgsqlDbType.Integer, GetScriptDriverDin(connection));
                _scriptDriverSdn = (int) cmd.ExecuteScalar();
            }

            // The cached value stays set until the next ImportScriptsAsync resets both fields.
            return _scriptDriverSdn.Value;
        }
    }
}
