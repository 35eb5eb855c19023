/*
 * Imports per-driver data from saved XML into an Oracle database and grants device permissions,
 * exposed as two named operation handlers. For each driver the import context lists,
 * ImportDriversAsync runs four readers in a fixed order on a worker thread: driver and devices,
 * device groups, operation groups, then profiles. Each reader streams its XML, loads each matching
 * element as an XElement and writes rows with parameterized OracleCommand statements on the
 * caller's connection. Any failure is rethrown as an ImportException carrying the driver and
 * entity path, the failing node and the reader's line info. The handlers cast the DbConnection to
 * OracleConnection, so they need an Oracle connection.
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
using VersionConverter.Common.Entities;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Drivers
{
    public class DriverPart : IImportPart
    {
        /// <summary>
        /// The context is the only source of driver lists and saved XML readers; the class keeps no
        /// other state between calls.
        /// </summary>
        public DriverPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        /// <summary>
        /// Pairs are yielded lazily in this order, ImportDrivers before SetDevicesPermissions; the
        /// caller decides when and on which connection each handler runs.
        /// </summary>
        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)>
            GetOperationsHandlers()
        {
            yield return ("ImportDrivers", ImportDriversAsync);
            yield return ("SetDevicesPermissions", SetDevicesPermissionsAsync);
        }

        /// <summary>
        /// Grants one permission row for every pairing of a SUBDEVID row with an OPERPROFILE row
        /// whose PROFILENAME is not 'ATDPRO'. For example, 3 devices and 2 qualifying profiles
        /// insert 6 rows with ACTIONCODE 65520. The cross join covers only the devices present when
        /// the handler runs.
        /// </summary>
        private static async Task SetDevicesPermissionsAsync(DbConnection connection,
            IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Добавление прав доступа к устройствам");
            // The token is passed only to Task.Run, so it can stop the work from starting but
            // cannot interrupt the INSERT once it is running.
            await Task.Run(() =>
            {
                using (var command =
                    new OracleCommand(@"INSERT INTO SUBDEVID_PERMISSIONS
  (SDN, PROFILEID, ACTIONCODE)
  SELECT SDN, PROFILEID, 65520
    FROM SUBDEVID, OPERPROFILE
   WHERE PROFILENAME <> 'ATDPRO'", (OracleConnection) connection))
                {
                    command.ExecuteNonQuery();
                }
            }, token);
        }

        /// <summary>
        /// Drivers are imported one after another, each awaited before the next starts, so all
        /// statements share the one connection sequentially.
        /// </summary>
        private async Task ImportDriversAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Начало процесса импорта драйверов");
            var driversInfoEnumerable = _importContext.GetDriversInfo(progress);
            foreach (var driverInfo in driversInfoEnumerable)
            {
                progress.NotifyProgress($"Импорт драйверов \"{driverInfo.DriverName}\"");
                // The cast throws InvalidCastException for a non-Oracle connection before any work
                // is queued.
                var oracleConnection = (OracleConnection) connection;
                // Cancelling the token before the next driver's Task.Run starts ends the loop with
                // a cancellation; a driver whose work has begun runs all four steps.
                await Task.Run(() =>
                {
                    // Order matters for progress and errors: a failure in an earlier step throws
                    // out of the task and skips the later steps and every remaining driver.
                    ImportDriver(driverInfo, oracleConnection, progress);
                    ImportDeviceGroupList(driverInfo, oracleConnection);
                    ImportOpsGroupList(driverInfo, oracleConnection);
                    ImportProfileList(driverInfo, oracleConnection);
                }, token);
            }
        }

        /// <summary>
        /// Shared, immutable mapping used by ImportDriver to write one DEVICES row from each
        /// "driver" element. Each Field pairs a name from the saved XML with a DEVICES column and
        /// its Oracle type, for example "din" with DEVICEPORTNO as Int32.
        /// </summary>
        private static readonly OracleDbEntity DriverInstanceEntity = new OracleDbEntity(
            "driver", "DEVICES", new List<OracleDbEntity.Field>
            {
                new OracleDbEntity.Field("din", "DEVICEPORTNO", OracleDbType.Int32),
                new OracleDbEntity.Field("socketId", "SOCKETPORT", OracleDbType.Int32),
                new OracleDbEntity.Field("name", "DEVICENAME", OracleDbType.Varchar2),
                new OracleDbEntity.Field("driverId", "DRIVERNO", OracleDbType.Int32),
            });

        private readonly IImportContext _importContext;

        /// <summary>
        /// Upserts each "profile" element, then inserts one PROFILE_DEVICES row for each of its
        /// "device" children. Elements with other names are skipped. A missing saved file, reported
        /// as a null reader, imports nothing.
        /// </summary>
        private void ImportProfileList(DriverInfo driverInfo, OracleConnection connection)
        {
            using (var reader = _importContext.GetDriverSavedInfoReader(driverInfo.DriverName, EntityType.Profiles))
            {
                if (reader == null)
                {
                    return;
                }

                while (reader.Read())
                {
                    if (!reader.Name.Equals("profile"))
                    {
                        continue;
                    }

                    // ReadSubtree lets the whole profile element be loaded as an XElement while
                    // the outer reader keeps streaming the rest of the file.
                    var profileNode = XElement.Load(reader.ReadSubtree());
                    int profileId;
                    try
                    {
                        InsertOrUpdateProfile(profileNode, connection);
                        // The id is read after the upsert succeeded, so a profile whose row failed
                        // never gets device rows.
                        profileId = XmlHelper.GetInt(profileNode, "id");
                    }
                    catch (Exception e)
                    {
                        // The line info is where the outer reader stands after the subtree was
                        // loaded, not the exact position of the failing attribute.
                        var xmlLineInfo = (IXmlLineInfo) reader;
                        throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.Profiles}", profileNode)
                        {
                            LineNumber = xmlLineInfo.LineNumber,
                            LinePosition = xmlLineInfo.LinePosition
                        };
                    }

                    var profiledDevices = profileNode.Elements("device");
                    foreach (var deviceNode in profiledDevices)
                    {
                        try
                        {
                            // Device rows are plain inserts under the profile's id, so each device
                            // element adds one row.
                            InsertProfileDevice(profileId, deviceNode, connection);
                        }
                        catch (Exception e)
                        {
                            var xmlLineInfo = (IXmlLineInfo) reader;
                            throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.Profiles}", deviceNode)
                            {
                                LineNumber = xmlLineInfo.LineNumber,
                                LinePosition = xmlLineInfo.LinePosition
                            };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one profile-device link. The whole SpecificParams child, including its own tag,
        /// is stored as CLOB text, or NULL when the element is absent.
        /// </summary>
        private static void InsertProfileDevice(int profileId, XElement deviceNode,
            OracleConnection connection)
        {
            // BindByName is needed because the parameters are added in a different order from the
            // placeholders. ODP.NET binds by position by default, which would put the profile id
            // into PD_PARAMS.
            using (var command =
                new OracleCommand(
                    @"INSERT INTO PROFILE_DEVICES
  (PD_PARAMS, PD_PROFID, PD_SDN, PD_TYPEID)
VALUES
  (:pParams, :pProfileId, :pSdn, :pType)", connection)
                {
                    BindByName = true
                })
            {
                command.Parameters.Add("pProfileId", OracleDbType.Int32, profileId, ParameterDirection.Input);
                command.Parameters.Add("pSdn", OracleDbType.Int32, XmlHelper.GetInt(deviceNode, "newSdn"),
                    ParameterDirection.Input);
                command.Parameters.Add("pType", OracleDbType.Int32, XmlHelper.GetInt(deviceNode, "type"),
                    ParameterDirection.Input);
                var specificParams = deviceNode.Element("SpecificParams");
                command.Parameters.Add("pParams", OracleDbType.Clob, specificParams?.ToString() ?? (object)DBNull.Value,
                    ParameterDirection.Input);

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Upserts one PROFILE row keyed on PRF_ID. The MERGE against DUAL inserts when no row has
        /// the id and otherwise overwrites name, description, predefined flag, params and type.
        /// Binding by name lets each placeholder that is used in both branches be supplied once.
        /// </summary>
        private static void InsertOrUpdateProfile(XElement profileNode, OracleConnection connection)
        {
            using (var command = new OracleCommand(@"MERGE INTO PROFILE p USING DUAL ON (PRF_ID = :pId)
    when not matched then insert (PRF_ID, PRF_NAME, PRF_DESCRIPTION, PRF_PREDIFINED, PRF_SPECIFICPARAMS, PRF_PROFILETYPE) 
                                    VALUES (:pId, :pName, :pDescription, :pPredefined, :pSpecificParams, :pType)
    when matched      then update SET  PRF_NAME = :pName,
                                       PRF_DESCRIPTION = :pDescription,
                                       PRF_PREDIFINED  =  :pPredefined,
                                       PRF_SPECIFICPARAMS = :pSpecificParams,
                                       PRF_PROFILETYPE =  :pType", connection)
            {
                BindByName = true
            })
            {
                command.Parameters.Add("pId", OracleDbType.Int32, XmlHelper.GetInt(profileNode, "id"),
                    ParameterDirection.Input);
                command.Parameters.Add("pName", OracleDbType.Varchar2, XmlHelper.GetString(profileNode, "name"),
                    ParameterDirection.Input);
                command.Parameters.Add("pDescription", OracleDbType.Varchar2,
                    XmlHelper.GetString(profileNode, "description"), ParameterDirection.Input);
                command.Parameters.Add("pType", OracleDbType.Int32, XmlHelper.GetInt(profileNode, "profileTypeId"),
                    ParameterDirection.Input);
                // The boolean is stored as 1 or 0 because the column is bound as Int32.
                command.Parameters.Add("pPredefined", OracleDbType.Int32,
                    XmlHelper.GetBool(profileNode, "isPredefined") ? 1 : 0, ParameterDirection.Input);
                var specificParams = profileNode.Element("SpecificParams");
                // As with profile devices, the outer SpecificParams element is serialized whole
                // into the CLOB.
                command.Parameters.Add("pSpecificParams", OracleDbType.Clob, specificParams?.ToString() ?? (object)DBNull.Value,
                    ParameterDirection.Input);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Dispatches on element name: "hwGroup" and "swGroup" elements are loaded and imported,
        /// and every other node, including text and end tags, is ignored. A null reader means no
        /// saved file, and nothing is imported.
        /// </summary>
        private void ImportOpsGroupList(DriverInfo driverInfo, OracleConnection connection)
        {
            using (var reader = _importContext.GetDriverSavedInfoReader(driverInfo.DriverName, EntityType.OpsGroups))
            {
                if (reader == null)
                {
                    return;
                }

                while (reader.Read())
                {
                    switch (reader.Name)
                    {
                        case "hwGroup":
                            var hwGroupNode = XElement.Load(reader.ReadSubtree());
                            // The reader is passed along only so errors can report its line info.
                            ImportHardwareOpsGroup(reader, driverInfo, hwGroupNode, connection);
                            break;
                        case "swGroup":
                            var swGroupNode = XElement.Load(reader.ReadSubtree());
                            ImportSoftwareOpsGroup(reader, driverInfo, swGroupNode, connection);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Inserts the software group row first, then links it to hardware groups. Every child
        /// element, whatever its name, is treated as a link and must carry a "hwId".
        /// </summary>
        private static void ImportSoftwareOpsGroup(XmlReader reader, DriverInfo driverInfo,
            XElement swGroupNode, OracleConnection connection)
        {
            try
            {
                InsertOpsGroup(swGroupNode, connection);
            }
            catch (Exception e)
            {
                var xmlLineInfo = (IXmlLineInfo) reader;
                throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.OpsGroups}", swGroupNode)
                {
                    LineNumber = xmlLineInfo.LineNumber,
                    LinePosition = xmlLineInfo.LinePosition
                };
            }

            // Each child adds one OPSGROUP_SW_CONTENT row pairing this group's "id" with the
            // child's "hwId". For example, a swGroup with id 5 and children with hwId 2 and 3 adds
            // (5,2) and (5,3).
            var hwGroupsInSwGroup = swGroupNode.Elements();
            foreach (var hwGroupNode in hwGroupsInSwGroup)
            {
                try
                {
                    using (var command =
                        new OracleCommand(@"INSERT INTO OPSGROUP_SW_CONTENT
  (OPSG_SWC_SW_ID, OPSG_SWC_HW_ID)
VALUES
  (:pSwId, :pHwId)", connection)
                        {
                            BindByName = true
                        })
                    {
                        // The group id is read again from the node for each child rather than once
                        // before the loop.
                        command.Parameters.Add("pSwId", OracleDbType.Int32, XmlHelper.GetInt(swGroupNode, "id"),
                            ParameterDirection.Input);
                        command.Parameters.Add("pHwId", OracleDbType.Int32, XmlHelper.GetInt(hwGroupNode, "hwId"),
                            ParameterDirection.Input);

                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    var xmlLineInfo = (IXmlLineInfo) reader;
                    throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.OpsGroups}", hwGroupNode)
                    {
                        LineNumber = xmlLineInfo.LineNumber,
                        LinePosition = xmlLineInfo.LinePosition
                    };
                }
            }
        }

        /// <summary>
        /// Inserts the hardware group row, then one OPSGROUP_HW_CONTENT row for each child element.
        /// Each child supplies "newSdn" and "canDisarm" for that member.
        /// </summary>
        private static void ImportHardwareOpsGroup(XmlReader reader, DriverInfo driverInfo,
            XElement hwGroupNode, OracleConnection connection)
        {
            try
            {
                InsertOpsGroup(hwGroupNode, connection);
            }
            catch (Exception e)
            {
                var xmlLineInfo = (IXmlLineInfo) reader;
                throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.OpsGroups}", hwGroupNode)
                {
                    LineNumber = xmlLineInfo.LineNumber,
                    LinePosition = xmlLineInfo.LinePosition
                };
            }

            var sdnsInHwGroup = hwGroupNode.Elements();
            foreach (var sdnNode in sdnsInHwGroup)
            {
                try
                {
                    using (var command =
                        new OracleCommand(@"INSERT INTO OPSGROUP_HW_CONTENT
  (OPSG_HWC_HW_ID, OPSG_HWC_SDN, OPSG_HWC_CANDISARM)
VALUES
  (:pHwId, :pSdn, :pCanDisarm)", connection)
                        {
                            BindByName = true
                        })
                    {
                        command.Parameters.Add("pHwId", OracleDbType.Int32, XmlHelper.GetString(hwGroupNode, "id"),
                            ParameterDirection.Input);
                        command.Parameters.Add("pSdn", OracleDbType.Int32, XmlHelper.GetInt(sdnNode, "newSdn"),
                            ParameterDirection.Input);
                        // canDisarm becomes 1 or 0 for the Int32 column.
                        command.Parameters.Add("pCanDisarm", OracleDbType.Int32,
                            XmlHelper.GetBool(sdnNode, "canDisarm") ? 1 : 0, ParameterDirection.Input);
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    var xmlLineInfo = (IXmlLineInfo) reader;
                    throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.OpsGroups}", sdnNode)
                    {
                        LineNumber = xmlLineInfo.LineNumber,
                        LinePosition = xmlLineInfo.LinePosition
                    };
                }
            }
        }

        /// <summary>
        /// Shared by hardware and software groups. The kind is distinguished only by the "type"
        /// attribute written to OPSG_TYPE, not by the element name.
        /// </summary>
        private static void InsertOpsGroup(XElement opsGroupNode, OracleConnection connection)
        {
            using (var command = new OracleCommand(@"INSERT INTO OPSGROUP
  (OPSG_ID, OPSG_NAME, OPSG_TYPE, OPSG_DIN, OPSG_ADDRESS, OPSG_CANMODIFY)
VALUES
  (:pId, :pName, :pType, :pDin, :pAddress, :pCanModify)", connection)
            {
                BindByName = true
            })
            {
                command.Parameters.Add("pId", OracleDbType.Int32, XmlHelper.GetString(opsGroupNode, "id"),
                    ParameterDirection.Input);
                command.Parameters.Add("pName", OracleDbType.Varchar2, XmlHelper.GetString(opsGroupNode, "name"),
                    ParameterDirection.Input);
                command.Parameters.Add("pType", OracleDbType.Int32, XmlHelper.GetInt(opsGroupNode, "type"),
                    ParameterDirection.Input);
                command.Parameters.Add("pDin", OracleDbType.Int32, XmlHelper.GetInt(opsGroupNode, "din"),
                    ParameterDirection.Input);
                command.Parameters.Add("pAddress", OracleDbType.Int32, XmlHelper.GetInt(opsGroupNode, "address"),
                    ParameterDirection.Input);
                // Boolean canModify is stored as 1 or 0.
                command.Parameters.Add("pCanModify", OracleDbType.Int32,
                    XmlHelper.GetBool(opsGroupNode, "canModify") ? 1 : 0, ParameterDirection.Input);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// For each "deviceGroup" element, the group, driver and type ids are read once, then one
        /// SUBDEVGROUP_CONTENT row is written for each child element's "memberId". A null reader
        /// means no saved file, and nothing is imported.
        /// </summary>
        private void ImportDeviceGroupList(DriverInfo driverInfo, OracleConnection connection)
        {
            using (var reader = _importContext.GetDriverSavedInfoReader(driverInfo.DriverName, EntityType.DeviceGroups)
            )
            {
                if (reader == null)
                {
                    return;
                }

                while (reader.Read())
                {
                    if (!reader.Name.Equals("deviceGroup"))
                    {
                        continue;
                    }

                    var deviceGroupNode = XElement.Load(reader.ReadSubtree());

                    // The three ids are parsed before any insert, so a group with a bad attribute
                    // fails before any of its members are written.
                    int groupId, driverId, typeId;
                    try
                    {
                        groupId = XmlHelper.GetInt(deviceGroupNode, "groupId");
                        driverId = XmlHelper.GetInt(deviceGroupNode, "driverId");
                        typeId = XmlHelper.GetInt(deviceGroupNode, "typeId");
                    }
                    catch (Exception e)
                    {
                        var xmlLineInfo = (IXmlLineInfo) reader;
                        throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.DeviceGroups}",
                            deviceGroupNode)
                        {
                            LineNumber = xmlLineInfo.LineNumber,
                            LinePosition = xmlLineInfo.LinePosition
                        };
                    }

                    // Every child element is taken as a member regardless of its name.
                    foreach (var groupElement in deviceGroupNode.Elements())
                    {
                        try
                        {
                            // The INSERT ... SELECT resolves GROUPTYPEID from SUBDEVGROUP_TYPE by
                            // driver and type code. For example, driverId 7 and typeId 3 insert
                            // one row per type row with DRIVERNO 7 and GROUPTYPECODE 3. With no
                            // match nothing is inserted and no error is raised.
                            using (var command = new OracleCommand(
                                @"insert into SUBDEVGROUP_CONTENT(GROUPID, MEMBERID, GROUPTYPEID) 
    SELECT :pGroupId, :pMemberId, GROUPTYPEID FROM SUBDEVGROUP_TYPE
    WHERE DRIVERNO = :pDriverId AND GROUPTYPECODE = :pGroupTypeCode", connection)
                                {
                                    BindByName = true
                                })
                            {
                                command.Parameters.Add("pGroupId", OracleDbType.Int32, groupId,
                                    ParameterDirection.Input);
                                command.Parameters.Add("pMemberId", OracleDbType.Int32,
                                    XmlHelper.GetInt(groupElement, "memberId"), ParameterDirection.Input);
                                command.Parameters.Add("pGroupTypeCode", OracleDbType.Int32, typeId,
                                    ParameterDirection.Input);
                                command.Parameters.Add("pDriverId", OracleDbType.Int32, driverId,
                                    ParameterDirection.Input);
                                command.ExecuteNonQuery();
                            }
                        }
                        catch (Exception e)
                        {
                            var xmlLineInfo = (IXmlLineInfo) reader;
                            throw new ImportException(e,
                                $"{driverInfo.DriverName}\\{EntityType.DeviceGroups}", groupElement)
                            {
                                LineNumber = xmlLineInfo.LineNumber,
                                LinePosition = xmlLineInfo.LinePosition
                            };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the driver file and, for each "driver" element, writes its DEVICES row and its own
        /// SUBDEVID row, then processes its child elements. "comPort" and "device" children are
        /// inserted with their nested devices. "updateDevice" children rewrite parameters of
        /// existing devices, and other children are ignored.
        /// </summary>
        private void ImportDriver(DriverInfo driverInfo, OracleConnection connection,
            IProgressObserver progress)
        {
            using (var driverReader = _importContext.GetDriverSavedInfoReader(driverInfo.DriverName,
                EntityType.DriverInfo))
            {
                // Unlike the other readers, this one is used without a null check.
                while (driverReader.Read())
                {
                    if (!driverReader.Name.Equals("driver"))
                    {
                        continue;
                    }

                    var driverNode = XElement.Load(driverReader.ReadSubtree());
                    try
                    {
                        // Both rows come from the same driver node. Because the node was loaded
                        // standalone, it has no parent, so InsertDevice gives it a NULL PARENTID.
                        DriverInstanceEntity.Insert(connection, driverNode);
                        InsertDevice(connection, driverNode);
                    }
                    catch (Exception e)
                    {
                        var xmlLineInfo = (IXmlLineInfo) driverReader;
                        throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.DriverInfo}",
                            driverNode)
                        {
                            LineNumber = xmlLineInfo.LineNumber,
                            LinePosition = xmlLineInfo.LinePosition
                        };
                    }

                    // Children are processed in document order. An updateDevice can only change
                    // devices whose SUBDEVID rows already exist, such as those inserted earlier in
                    // this loop or in a previous run.
                    foreach (var deviceNode in driverNode.Elements())
                    {
                        try
                        {
                            switch (deviceNode.Name.ToString())
                            {
                                case "comPort":
                                case "device":
                                    InsertDeviceWithDescendants(connection, deviceNode);
                                    break;
                                case "updateDevice":
                                    UpdateDeviceSpecificParamsWithDescendants(connection, deviceNode);
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            var xmlLineInfo = (IXmlLineInfo) driverReader;
                            throw new ImportException(e,
                                $"{driverInfo.DriverName}\\{EntityType.DriverInfo}", deviceNode)
                            {
                                LineNumber = xmlLineInfo.LineNumber,
                                LinePosition = xmlLineInfo.LinePosition
                            };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts one SUBDEVID row from a device-like element and its parent element. ISACTIVE is
        /// always 1, and optional values fall back to 0 or NULL as handled below.
        /// </summary>
        private static void InsertDevice(OracleConnection connection, XElement deviceNode)
        {
            using (var command = new OracleCommand(
                @"INSERT INTO SUBDEVID
  (SDN,
   SUBDEVICENAME,
   DEVICENO,
   SUBDEVICETYPE,
   ADDRESS,
   VISIBLE,
   ISACTIVE,
   PARENTID,
   SPECIFICPARAMS_NEW,
   PERSISTENT_STATE)
VALUES
  (:pSdn,
   :pName,
   :pDin,
   :pDevType,
   :pAddress,
   :pVisible,
   :pIsActive,
   :pParent,
   :pSpecificParams,
   :pPersistentState)", connection)
            {
                BindByName = true
            })
            {
                command.Parameters.Add("pSdn", OracleDbType.Int32, XmlHelper.GetString(deviceNode, "sdn"),
                    ParameterDirection.Input);
                command.Parameters.Add("pName", OracleDbType.Varchar2, XmlHelper.GetString(deviceNode, "name"),
                    ParameterDirection.Input);
                command.Parameters.Add("pDin", OracleDbType.Int32, XmlHelper.GetInt(deviceNode, "din"),
                    ParameterDirection.Input);
                command.Parameters.Add("pDevType", OracleDbType.Int32, XmlHelper.GetInt(deviceNode, "devType"),
                    ParameterDirection.Input);

                // A missing address attribute gives 0. A present but non-numeric value makes
                // int.Parse throw, which the callers wrap in ImportException.
                var address = deviceNode.Attribute("address") == null ? 0 : int.Parse(deviceNode.Attribute("address").Value);
                command.Parameters.Add("pAddress", OracleDbType.Int32, address,
                    ParameterDirection.Input);
                command.Parameters.Add("pVisible", OracleDbType.Int32, XmlHelper.GetBool(deviceNode, "visible") ? 1 : 0,
                    ParameterDirection.Input);
                command.Parameters.Add("pIsActive", OracleDbType.Int32, 1, ParameterDirection.Input);
                // PARENTID is the parent element's "sdn" when both the parent and that attribute
                // exist, else NULL. For example, a device nested in a comPort with sdn="12" gets
                // 12, while the standalone driver node gets NULL. Because -1 is the marker, a
                // parent with sdn="-1" also yields NULL.
                var parent = deviceNode.Parent == null
                    ? -1
                    : deviceNode.Parent.Attribute("sdn") == null
                        ? -1
                        : int.Parse(deviceNode.Parent.Attribute("sdn").Value);

                command.Parameters.Add("pParent", OracleDbType.Int32,
                    parent == -1 ? DBNull.Value : (object) parent,
                    ParameterDirection.Input);
                // Only the SpecificParams element nested inside the outer SpecificParams is
                // stored. An outer element without that inner child gives NULL.
                var specificParamsNode = deviceNode.Element("SpecificParams");
                XElement innerSpecificParamsNode = null;
                if (specificParamsNode != null)
                {
                    innerSpecificParamsNode = specificParamsNode.Element("SpecificParams");
                }

                // The inner element is serialized to text and encoded with code page 1251 into
                // bytes for the BLOB column, unlike the CLOB text used for profiles.
                command.Parameters.Add("pSpecificParams", OracleDbType.Blob,
                    innerSpecificParamsNode == null
                        ? DBNull.Value
                        : (object) Encoding.GetEncoding(1251).GetBytes(innerSpecificParamsNode.ToString()),
                    ParameterDirection.Input);
                // PersistentState follows the same pattern, and its payload is likewise the nested
                // element named SpecificParams.
                var persistentStateNode = deviceNode.Element("PersistentState");
                XElement innerPersistentStateNode = null;
                if (persistentStateNode != null)
                {
                    innerPersistentStateNode = persistentStateNode.Element("SpecificParams");
                }

                command.Parameters.Add("pPersistentState", OracleDbType.Blob,
                    innerPersistentStateNode == null
                        ? DBNull.Value
                        : (object) Encoding.GetEncoding(1251).GetBytes(innerPersistentStateNode.ToString()),
                    ParameterDirection.Input);

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts a device, then its "device" children depth-first, so each parent row exists
        /// before its children's rows that point to it. Children with other names, such as nested
        /// comPort elements, are not descended into.
        /// </summary>
        private static void InsertDeviceWithDescendants(OracleConnection connection, XElement deviceNode)
        {
            // A node without a parent, such as a standalone loaded root, is skipped along with its
            // whole subtree. Children taken from ImportDriver's driver node always have a parent.
            if (deviceNode.Parent == null)
            {
                return;
            }

            InsertDevice(connection, deviceNode);

            var childDeviceNodes = deviceNode.Elements("device");
            foreach (var childDeviceNode in childDeviceNodes)
            {
                InsertDeviceWithDescendants(connection, childDeviceNode);
            }
        }

        /// <summary>
        /// Rewrites parameters for an updateDevice element, then recurses into its nested
        /// "updateDevice" children. The recursion runs even when this element's own update was
        /// skipped.
        /// </summary>
        private static void UpdateDeviceSpecificParamsWithDescendants(OracleConnection connection,
            XElement description)
        {
            var newSdn = XmlHelper.GetInt(description, "newSdn");
            var tag = XmlHelper.GetString(description, "tag");
            var specificParamsNode = description.Element("SpecificParams");
            // All three conditions must hold: newSdn not -1, a non-empty tag, and an outer
            // SpecificParams element. The tag is only checked, never written.
            if (newSdn != -1 && !string.IsNullOrEmpty(tag) && specificParamsNode != null)
            {
                // As in InsertDevice, the payload is the inner SpecificParams element. An outer
                // element without it leaves the row unchanged.
                var innerSpecificParamsNode = specificParamsNode.Element("SpecificParams");
                if (innerSpecificParamsNode != null)
                {
                    UpdateDeviceSpecificParams(connection, newSdn, innerSpecificParamsNode);
                }
            }

            var updatedDeviceNodes = description.Elements("updateDevice");
            foreach (var updatedDeviceNode in updatedDeviceNodes)
            {
                UpdateDeviceSpecificParamsWithDescendants(connection, updatedDeviceNode);
            }
        }

        /// <summary>
        /// Overwrites SPECIFICPARAMS_NEW with the element's text encoded in code page 1251. If no
        /// row has that SDN, the UPDATE affects nothing and raises no error.
        /// </summary>
        private static void UpdateDeviceSpecificParams(OracleConnection connection, int sdn,
            XElement specificParams)
        {
            using (var command =
                new OracleCommand(
                    "UPDATE SUBDEVID SET SPECIFICPARAMS_NEW = :pSpecificParams WHERE SDN = :pSdn",
                    connection)
                {
                    BindByName = true
                })
            {
                command.Parameters.Add("pSpecificParams", OracleDbType.Blob,
                    Encoding.GetEncoding(1251).GetBytes(specificParams.ToString()), ParameterDirection.Input);
                command.Parameters.Add("pSdn", OracleDbType.Int32, sdn, ParameterDirection.Input);
                command.ExecuteNonQuery();
            }
        }
    }
}
