/*
 * Imports scripts from the exported XML as SUBDEVID rows, each placed under the type-0 subdevice
 * of the device whose driver number is 5. ImportScriptsAsync clears the two static lookups and
 * builds one parameterised insert whose fixed values and parent are resolved once. It then streams
 * script elements and rebinds only the number, name and specific parameters for each.
 * GetScriptDriverSdn depends on GetScriptDriverDin, and both fill their static cache on the first
 * call. Insert failures are wrapped in an ImportException with the element and the reader
 * position.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Oracle.ManagedDataAccess.Client;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Scripts
{
    public class ScriptPart : IImportPart
    {
        public ScriptPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        private readonly IImportContext _importContext;
        /// <summary>
        /// Cached for one import: each import looks them up again in its own database.
        /// </summary>
        private static int? _scriptDriverDin;
        private static int? _scriptDriverSdn;

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)>
            GetOperationsHandlers()
        {
            yield return ("ImportScripts", ImportScriptsAsync);
        }

        private async Task ImportScriptsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт сценариев");
            // The caches must be cleared before the parameters below are built, because the
            // lookups for pDin and pParent read them at that point.
            _scriptDriverDin = null;
            _scriptDriverSdn = null;

            await Task.Run((() =>
            {
                using (var xmlReader = _importContext.GetEntityReader(ExportEntityType.script))
                {
                    using (var command = new OracleCommand("insert into SUBDEVID" +
                                                           "  (sdn, Subdevicename," +
                                                           "   deviceno, subdevicetype, address, visible," +
                                                           "   isactive, parentID, specificparams_new," +
                                                           "   persistent_state)" +
                                                           "values" +
                                                           "  (:pSdn, " +
                                                           "   :pName, :pDin, :pDevType, :pAddress, :pVisible," +
                                                           "   :pIsActive, :pParent, :pSpecificParams, :pPersistentState)",
                        (OracleConnection) connection)
                    {
                        BindByName = true
                    })
                    {
                        // The command and its parameters are built once and reused for every
                        // script. Only pSdn, pName and pSpecificParams change per element, and the
                        // rest stay fixed for the whole import.
                        var pSdn = command.Parameters.Add("pSdn", OracleDbType.Int32, ParameterDirection.Input);
                        var pName = command.Parameters.Add("pName", OracleDbType.Varchar2, ParameterDirection.Input);
                        // Resolving pDin here, before pParent, fills the DIN cache so that
                        // GetScriptDriverSdn reuses it instead of querying DEVICES again. Both
                        // lookups run even when the file holds no script elements.
                        command.Parameters.Add("pDin", OracleDbType.Int32, GetScriptDriverDin((OracleConnection) connection), ParameterDirection.Input);
                        command.Parameters.Add("pDevType", OracleDbType.Int32, 46, ParameterDirection.Input);
                        command.Parameters.Add("pAddress", OracleDbType.Int32, 0, ParameterDirection.Input);
                        command.Parameters.Add("pVisible", OracleDbType.Int32, 1, ParameterDirection.Input);
                        command.Parameters.Add("pIsActive", OracleDbType.Int32, 1, ParameterDirection.Input);
                        command.Parameters.Add("pParent", OracleDbType.Int32, GetScriptDriverSdn((OracleConnection)connection), ParameterDirection.Input);
                        var pSpecificParams = command.Parameters.Add("pSpecificParams", OracleDbType.Blob, ParameterDirection.Input);
                        command.Parameters.Add("pPersistentState", OracleDbType.Blob, DBNull.Value, ParameterDirection.Input);

                        while (xmlReader.Read())
                        {
                            if (xmlReader.Name.Equals("script"))
                            {
                                var el = XElement.Load(xmlReader.ReadSubtree());
                                try
                                {
                                    // Each script's scNo is used directly as its SUBDEVID sdn, and
                                    // its name is used as the subdevice name.
                                    pSdn.Value = XmlHelper.GetInt(el, "scNo");
                                    pName.Value = XmlHelper.GetString(el, "name");

                                    // A missing or empty shortcut attribute leaves specificParams
                                    // null, which binds DBNull. For shortcut="3", the blob holds
                                    // the Windows-1251 bytes of the text of
                                    // <SpecificParams><ShortCut
                                    // type="Int32">3</ShortCut></SpecificParams>.
                                    var shortCut = el.Attribute("shortcut");
                                    XElement specificParams = null;
                                    if (shortCut != null && shortCut.Value != "")
                                    {
                                        specificParams = new XElement("SpecificParams",
                                            new XElement("ShortCut", new XAttribute("type", "Int32"), shortCut.Value));
                                    }
                                    pSpecificParams.Value = specificParams != null ? (object)Encoding.GetEncoding("Windows-1251").GetBytes(specificParams.ToString()) : DBNull.Value;

                                    // Runs once per script element with the values just bound. A
                                    // failure here or in the conversions above is wrapped in an
                                    // ImportException below.
                                    command.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    var lineInfo = (IXmlLineInfo)xmlReader;
                                    throw new ImportException(ex, ExportEntityType.script.ToString(), el) { LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition };
                                }
                            }
                        }
                    }
                }
            }), token);
        }

        /// <summary>
        /// Returns the device port number of the device with driver number 5. If no row matches,
        /// ExecuteScalar returns null and Convert.ToInt32 turns it into 0, which is then cached
        /// for the rest of the import.
        /// </summary>
        private static int GetScriptDriverDin(OracleConnection connection)
        {
            if (_scriptDriverDin.HasValue)
                return _scriptDriverDin.Value;
            using (var command = new OracleCommand("SELECT DEVICEPORTNO FROM DEVICES WHERE DRIVERNO = 5", connection) { BindByName = true })
            {
                // ExecuteScalar reads the first column of the first row, so when several devices
                // match, only the first one returned is used.
                _scriptDriverDin = Convert.ToInt32(command.ExecuteScalar());
            }
            return _scriptDriverDin.Value;
        }

        /// <summary>
        /// Returns the SDN of the type-0 subdevice on the script driver's device, which becomes the
        /// parent of every imported script. As with the DIN, no match gives 0, and that result
        /// stays cached until the next import clears it.
        /// </summary>
        private static int GetScriptDriverSdn(OracleConnection connection)
        {
            if (_scriptDriverSdn.HasValue)
                return _scriptDriverSdn.Value;
            using (var command = new OracleCommand("SELECT SDN FROM SUBDEVID WHERE DEVICENO = :pDeviceNo AND SUBDEVICETYPE = 0", connection) { BindByName = true })
            {
                // GetScriptDriverDin is called first, so this query uses the cached or freshly
                // read DIN, including 0 when no driver device was found.
                command.Parameters.Add("pDeviceNo", OracleDbType.Int32, GetScriptDriverDin(connection), ParameterDirection.Input);
                _scriptDriverSdn = Convert.ToInt32(command.ExecuteScalar());
            }
            return _scriptDriverSdn.Value;
        }
    }
}
