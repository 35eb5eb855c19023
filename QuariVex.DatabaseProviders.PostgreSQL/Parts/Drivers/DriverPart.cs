/*
 * Copies saved driver data into a PostgreSQL database for an import run. The two named handlers
 * returned to the caller write device permissions and import every driver reported by the import
 * context. For each driver, four XML streams are read in a fixed order: first the driver with its
 * devices, then device groups, operation groups and profiles. Each matching element is loaded into
 * an XElement and written with its own parameterised command. Any failure is rethrown as an
 * ImportException that carries the driver name, entity kind, offending node and the reader's line
 * position.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Npgsql;
using VersionConverter.Common;
using VersionConverter.Common.Entities;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Drivers
{
  public class DriverPart : IImportPart
  {
    /// <summary>
    /// Keeps the context for later; it supplies the driver list and the per-entity XML readers used
    /// by every import method.
    /// </summary>
    public DriverPart(IImportContext importContext)
    {
      _importContext = importContext;
    }

    /// <summary>
    /// Yields the two handlers in a fixed order: permissions first, then drivers. Each handler
    /// receives the open connection, a progress observer and a cancellation token; the connection
    /// must be an NpgsqlConnection, because both handlers cast it.
    /// </summary>
    public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)>
      GetOperationsHandlers()
    {
      yield return ("SetDevicesPermissions", SetDevicesPermissionsAsync);
      yield return ("ImportDrivers", ImportDriversAsync);
    }

    /// <summary>
    /// Grants rows for the cross product of all devices and all roles whose name differs from the
    /// given literal. With 3 devices and 2 such roles, 6 rows are inserted. Only devices already in
    /// driver.devices when this runs get rows.
    /// </summary>
    private static async Task
      SetDevicesPermissionsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
    {
      progress.NotifyProgress("Добавление прав доступа к устройствам");

      const string Sql = @"insert into operator.device_permissions
  (device_id, operator_role_id, action_code)
  select d.device_id, r.operator_role_id, 65520
    from driver.devices d, operator.roles r
   where r.name <> 'ATDPRO'";
      using (var cmd = new NpgsqlCommand(Sql, (NpgsqlConnection)connection))
        await cmd.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Imports drivers one at a time. Each driver's work is awaited before the next starts, so the
    /// shared connection only ever runs one command at a time.
    /// </summary>
    private async Task
      ImportDriversAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
    {
      progress.NotifyProgress("Начало процесса импорта драйверов");

      foreach (var driverInfo in _importContext.GetDriversInfo(progress))
      {
        progress.NotifyProgress($"Импорт драйверов \"{driverInfo.DriverName}\"");

        // The token only stops the work from starting if it is already cancelled. Once the
        // delegate runs, the synchronous commands inside it are not cancelled by it.
        await Task.Run
        (
          () =>
          {
            // Device rows are written before groups and profiles, so the device ids those later
            // rows use already exist when they are inserted.
            ImportDriver(driverInfo, (NpgsqlConnection)connection, progress);
            ImportDeviceGroupList(driverInfo, (NpgsqlConnection)connection);
            ImportOpsGroupList(driverInfo, (NpgsqlConnection)connection);
            ImportProfileList(driverInfo, (NpgsqlConnection)connection);
          },
          token
        );
      }
    }

    #region Доп методы

    /// <summary>
    /// Reads the saved profile list, which may be absent. Each profile is inserted or updated, and
    /// its device links are inserted after it. A missing reader means the driver has no profiles,
    /// and nothing is written.
    /// </summary>
    private void ImportProfileList(DriverInfo driverInfo, NpgsqlConnection connection)
    {
      var xmlReader = _importContext.GetDriverSavedInfoReader(driverInfo.DriverName, EntityType.Profile);
      if (xmlReader == null)
        return;

      using (xmlReader)
      {
        // Only the start tags of these three names lead to processing. After XElement.Load the
        // reader sits on the matching end tag, and the next Read moves past it, so no element is
        // handled twice.
        while (xmlReader.Read())
          if (xmlReader.Name.Equals("addProfile") || xmlReader.Name.Equals("updateProfile") || xmlReader.Name.Equals("profile"))
          {
            var profileNode = XElement.Load(xmlReader.ReadSubtree());
            // The id is read here, outside the try block, because the device loop below needs it
            // after the profile row has been written.
            var profileId = profileNode.GetInt("id");
            try
            {
              // After XElement.Load(ReadSubtree()) the reader rests on the end tag, which has the
              // same name. That lets this check see which of the two tags was matched.
              // A prepared "profile" is added, unless it is a predefined one the database already has.
              if (xmlReader.Name.Equals("addProfile") || xmlReader.Name.Equals("profile") && !profileNode.GetBool("isPredefined"))
              {
                using (var cmd = new NpgsqlCommand(@"insert into staff.profiles
  (staff_profile_id,
   staff_profile_type_id,
   name,
   description,
   specific_params)
values
  (:pId, :pProfileTypeId, :pName, :pDescription, :pSpecificParams)", connection))
                {
                  cmd.Parameters.AddWithValue("pId", NpgsqlTypes.NpgsqlDbType.Integer, profileNode.GetInt("id"));
                  cmd.Parameters.AddWithValue("pProfileTypeId", NpgsqlTypes.NpgsqlDbType.Integer,
                    profileNode.GetInt("profileTypeId"));
                  cmd.Parameters.AddWithValue("pName", NpgsqlTypes.NpgsqlDbType.Varchar, profileNode.GetString("name"));
                  cmd.Parameters.AddWithValue("pDescription", NpgsqlTypes.NpgsqlDbType.Varchar,
                    profileNode.GetString("description"));
                  // Unlike InsertDevice, the whole outer SpecificParams element, tag included, is
                  // stored. A profile without it gets NULL.
                  var specificParamsNode = profileNode.Element("SpecificParams");
                  cmd.Parameters.AddWithValue("pSpecificParams", NpgsqlTypes.NpgsqlDbType.Text,
                    specificParamsNode != null
                      ? (object)specificParamsNode.ToString()
                      : DBNull.Value);
                  cmd.ExecuteNonQuery();
                }
              }
              else
              {
                // This branch handles updateProfile and predefined profile elements. The type id
                // is left unchanged, and only the name, description and parameters are overwritten
                // for the given id.
                using (var cmd = new NpgsqlCommand(
                  @"update staff.profiles
   set name            = :pName,
       description     = :pDescription,
       specific_params = :pSpecificParams
 where staff_profile_id = :pId", connection))
                {
                  cmd.Parameters.AddWithValue("pId", NpgsqlTypes.NpgsqlDbType.Integer, profileNode.GetInt("id"));
                  cmd.Parameters.AddWithValue("pName", NpgsqlTypes.NpgsqlDbType.Varchar, profileNode.GetString("name"));
                  cmd.Parameters.AddWithValue("pDescription", NpgsqlTypes.NpgsqlDbType.Varchar,
                    profileNode.GetString("description"));
                  var specificParamsNode = profileNode.Element("SpecificParams");
                  cmd.Parameters.AddWithValue("pSpecificParams", NpgsqlTypes.NpgsqlDbType.Text,
                    specificParamsNode != null
                      ? (object)specificParamsNode.ToString()
                      : DBNull.Value);
                  cmd.ExecuteNonQuery();
                }
              }
            }
            catch (Exception e)
            {
              // The cast requires the reader to implement IXmlLineInfo. The reported position is
              // wherever the reader currently stands, that is, at the end tag of the loaded
              // element.
              var xmlInfo = (IXmlLineInfo)xmlReader;
              throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.Profile}", profileNode)
                { LineNumber = xmlInfo.LineNumber, LinePosition = xmlInfo.LinePosition };
            }

            // Device links are inserted for inserted and updated profiles alike. The first device
            // that fails stops the whole profile import with an ImportException naming that device
            // node.
            foreach (var deviceNode in profileNode.Elements("device"))
              try
              {
                InsertProfileDevice(profileId, deviceNode, connection);
              }
              catch (Exception e)
              {
                var xmlInfo = (IXmlLineInfo)xmlReader;
                throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.Profile}", deviceNode)
                  { LineNumber = xmlInfo.LineNumber, LinePosition = xmlInfo.LinePosition };
              }
          }
      }
    }

    /// <summary>
    /// Links one device to a profile. The device id comes from newSdn and the link type from type;
    /// a SpecificParams child is stored with its wrapper, or NULL if there is none.
    /// </summary>
    private static void InsertProfileDevice(int profileId, XElement deviceNode, NpgsqlConnection connection)
    {
      using (var command = new NpgsqlCommand(
        @"insert into staff.profile_devices
  (params, staff_profile_id, device_id, link_type)
values
  (:pParams, :pProfileId, :pSdn, :pType)", connection))
      {
        command.Parameters.AddWithValue("pProfileId", NpgsqlTypes.NpgsqlDbType.Integer, profileId);
        command.Parameters.AddWithValue("pSdn", NpgsqlTypes.NpgsqlDbType.Integer, deviceNode.GetInt("newSdn"));
        command.Parameters.AddWithValue("pType", NpgsqlTypes.NpgsqlDbType.Integer, deviceNode.GetInt("type"));
        var specificParamsNode = deviceNode.Element("SpecificParams");
        command.Parameters.AddWithValue("pParams", NpgsqlTypes.NpgsqlDbType.Text,
          specificParamsNode != null
            ? (object)specificParamsNode.ToString()
            : DBNull.Value);
        command.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Reads hardware and software operation groups in document order and sends each one to its own
    /// handler. An absent reader means the driver has none.
    /// </summary>
    private void ImportOpsGroupList(DriverInfo driverInfo, NpgsqlConnection connection)
    {
      var xmlReader = _importContext.GetDriverSavedInfoReader(driverInfo.DriverName, EntityType.OperationGroup);
      if (xmlReader == null)
        return;

      using (xmlReader)
      {
        while (xmlReader.Read())
          // ReSharper disable once IdentifierTypo
          if (xmlReader.Name == "hwGroup" || xmlReader.Name == "swGroup")
          {
            var opsGroupNode = XElement.Load(xmlReader.ReadSubtree());
            // The reader now sits on the end tag, which has the same name as the start tag just
            // matched, so this switch picks the same case as the check above.
            switch (xmlReader.Name)
            {
              case "hwGroup":
                ImportHardwareOpsGroup(xmlReader, driverInfo, opsGroupNode, connection);
                break;
              case "swGroup":
                ImportSoftwareOpsGroup(xmlReader, driverInfo, opsGroupNode, connection);
                break;
            }
          }
      }
    }

    /// <summary>
    /// Writes the group row, then one content row for every child element, whatever the child's
    /// name. Each content row pairs this group's id with the child's hwId.
    /// </summary>
    private static void ImportSoftwareOpsGroup(XmlReader reader, DriverInfo driverInfo,
      XElement swGroupNode, NpgsqlConnection connection)
    {
      try
      {
        InsertOpsGroup(swGroupNode, connection);
      }
      catch (Exception e)
      {
        var xmlInfo = (IXmlLineInfo)reader;
        throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.OperationGroup}", swGroupNode)
          { LineNumber = xmlInfo.LineNumber, LinePosition = xmlInfo.LinePosition };
      }

      // The group id is parsed again for every child. A swGroup without children gets the group
      // row only.
      foreach (var hwGroupNode in swGroupNode.Elements())
        try
        {
          using (var command = new NpgsqlCommand(
            @"insert into driver.sw_ops_group_contents
  (sw_ops_group_id, hw_ops_group_id)
values
  (:pSwId, :pHwId);",
            connection))
          {
            command.Parameters.AddWithValue("pSwId", NpgsqlTypes.NpgsqlDbType.Integer, swGroupNode.GetInt("id"));
            command.Parameters.AddWithValue("pHwId", NpgsqlTypes.NpgsqlDbType.Integer, hwGroupNode.GetInt("hwId"));

            command.ExecuteNonQuery();
          }
        }
        catch (Exception e)
        {
          var xmlInfo = (IXmlLineInfo)reader;
          throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.OperationGroup}", hwGroupNode)
            { LineNumber = xmlInfo.LineNumber, LinePosition = xmlInfo.LinePosition };
        }
    }

    /// <summary>
    /// Writes the group row, then one content row per child element. Each row takes the device id
    /// from the child's newSdn and the disarm flag from canDisarm.
    /// </summary>
    private static void ImportHardwareOpsGroup(XmlReader reader, DriverInfo driverInfo,
      XElement hwGroupNode, NpgsqlConnection connection)
    {
      try
      {
        InsertOpsGroup(hwGroupNode, connection);
      }
      catch (Exception e)
      {
        var xmlInfo = (IXmlLineInfo)reader;
        throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.OperationGroup}", hwGroupNode)
          { LineNumber = xmlInfo.LineNumber, LinePosition = xmlInfo.LinePosition };
      }

      foreach (var deviceNode in hwGroupNode.Elements())
        try
        {
          using (var command = new NpgsqlCommand(
            @"insert into driver.hw_ops_group_contents
  (ops_group_id, device_id, can_disarm)
values
  (:pHwId, :pSdn, :pCanDisarm)",
            connection))
          {
            command.Parameters.AddWithValue("pHwId", NpgsqlTypes.NpgsqlDbType.Integer, hwGroupNode.GetInt("id"));
            command.Parameters.AddWithValue("pSdn", NpgsqlTypes.NpgsqlDbType.Integer, deviceNode.GetInt("newSdn"));
            command.Parameters.AddWithValue("pCanDisarm", NpgsqlTypes.NpgsqlDbType.Boolean, deviceNode.GetBool("canDisarm"));

            command.ExecuteNonQuery();
          }
        }
        catch (Exception e)
        {
          var xmlInfo = (IXmlLineInfo)reader;
          throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.OperationGroup}", deviceNode)
            { LineNumber = xmlInfo.LineNumber, LinePosition = xmlInfo.LinePosition };
        }
    }

    /// <summary>
    /// Shared by both group kinds. The kind stored in the row comes from the type attribute, not
    /// from whether the element was hwGroup or swGroup.
    /// </summary>
    private static void InsertOpsGroup(XElement opsGroupNode, NpgsqlConnection connection)
    {
      using (var command = new NpgsqlCommand(
        @"insert into driver.ops_groups
  (ops_group_id,
   name,
   is_sw_group,
   driver_instance_id,
   address,
   can_user_modify)
values
  (:pId, :pName, :pType, :pDin, :pAddress, :pCanModify)",
        connection))
      {
        command.Parameters.AddWithValue("pId", NpgsqlTypes.NpgsqlDbType.Integer, opsGroupNode.GetInt("id"));
        command.Parameters.AddWithValue("pName", NpgsqlTypes.NpgsqlDbType.Varchar, opsGroupNode.GetString("name"));
        // type="1" stores true in is_sw_group; every other value, for example 0 or 2, stores
        // false.
        command.Parameters.AddWithValue("pType", NpgsqlTypes.NpgsqlDbType.Boolean,
          opsGroupNode.GetInt("type") == 1);
        command.Parameters.AddWithValue("pDin", NpgsqlTypes.NpgsqlDbType.Integer, opsGroupNode.GetInt("din"));
        command.Parameters.AddWithValue("pAddress", NpgsqlTypes.NpgsqlDbType.Integer, opsGroupNode.GetInt("address"));
        command.Parameters.AddWithValue("pCanModify", NpgsqlTypes.NpgsqlDbType.Boolean,
          opsGroupNode.GetBool("canModify"));

        command.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Reads device groups and inserts one membership row per child element. The group type id is
    /// looked up by driver type and code inside the insert itself.
    /// </summary>
    private void ImportDeviceGroupList(DriverInfo driverInfo, NpgsqlConnection connection)
    {
      var xmlReader = _importContext.GetDriverSavedInfoReader(driverInfo.DriverName, EntityType.DeviceGroup);
      if (xmlReader == null)
        return;

      using (xmlReader)
      {
        while (xmlReader.Read())
          if (xmlReader.Name.Equals("deviceGroup"))
          {
            var deviceGroupNode = XElement.Load(xmlReader.ReadSubtree());
            int groupId;
            int driverId;
            int type;
            // The group attributes are parsed once, before the members, so a bad group attribute
            // is reported against the group node rather than a member.
            try
            {
              groupId = deviceGroupNode.GetInt("groupId");
              driverId = deviceGroupNode.GetInt("driverId");
              type = deviceGroupNode.GetInt("typeId");
            }
            catch (Exception e)
            {
              var xmlInfo = (IXmlLineInfo)xmlReader;
              throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.DeviceGroup}", deviceGroupNode)
                { LineNumber = xmlInfo.LineNumber, LinePosition = xmlInfo.LinePosition };
            }

            foreach (var memberDeviceNode in deviceGroupNode.Elements())
              try
              {
                // Because the values come from a select, no matching type row means zero rows are
                // inserted, with no error. Several matching type rows would insert one membership
                // per match.
                using (var command = new NpgsqlCommand(
                  @"insert into driver.device_group_contents
  (owner_device_id, member_device_id, device_group_type_id)
  select :pGroupId, :pMemberId, device_group_type_id
    from driver.device_group_types
   where driver_type_id = :pDriverId
     and code = :pGroupTypeCode",
                  connection))
                {
                  command.Parameters.AddWithValue("pGroupId", NpgsqlTypes.NpgsqlDbType.Integer, groupId);
                  command.Parameters.AddWithValue("pMemberId", NpgsqlTypes.NpgsqlDbType.Integer,
                    memberDeviceNode.GetInt("memberId"));
                  command.Parameters.AddWithValue("pGroupTypeCode", NpgsqlTypes.NpgsqlDbType.Integer, type);
                  command.Parameters.AddWithValue("pDriverId", NpgsqlTypes.NpgsqlDbType.Integer, driverId);

                  command.ExecuteNonQuery();
                }
              }
              catch (Exception e)
              {
                var xmlInfo = (IXmlLineInfo)xmlReader;
                throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.DeviceGroup}", memberDeviceNode)
                  { LineNumber = xmlInfo.LineNumber, LinePosition = xmlInfo.LinePosition };
              }
          }
      }
    }

    /// <summary>
    /// Imports the driver element: its instance row, the driver node as a device, then its child
    /// devices and device updates. The reader is used without a null check, so a driver stream must
    /// exist for every driver.
    /// </summary>
    private void ImportDriver(DriverInfo driverInfo, NpgsqlConnection connection, IProgressObserver progress)
    {
      using (var xmlReader = _importContext.GetDriverSavedInfoReader(driverInfo.DriverName, EntityType.Driver))
      {
        while (xmlReader.Read())
          if (xmlReader.Name.Equals("driver"))
          {
            var driverNode = XElement.Load(xmlReader.ReadSubtree());

            try
            {
              // The same driver node feeds both the instance row and a device row. Since it was
              // loaded as a root element, InsertDevice finds no parent and stores NULL as the
              // parent.
              DriverInstanceEntity.Insert(connection, driverNode);
              InsertDevice(connection, driverNode);
            }
            catch (Exception e)
            {
              var xmlInfo = (IXmlLineInfo)xmlReader;
              throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.Driver}", driverNode)
                { LineNumber = xmlInfo.LineNumber, LinePosition = xmlInfo.LinePosition };
            }

            // если дошли до сюда, то значит драйвер  с устройствами вставлены успешно, дальше 
            // вставляем дочерние устройства 
            foreach (var childNode in driverNode.Elements())
              try
              {
                // Child elements with any other name are skipped. Nested device elements are
                // reached only through the recursion that starts here.
                switch (childNode.Name.ToString())
                {
                  case "comPort":
                  // вставляем порт (исключительно для иерархии устройств), а так строим 
                  // иерархию )
                  case "device":
                    InsertDeviceWithDescendants(connection, childNode);
                    break;
                  case "updateDevice":
                    UpdateDeviceSpecificParamsWithDescendants(connection, childNode);
                    break;
                }
              }
              catch (Exception e)
              {
                var xmlInfo = (IXmlLineInfo)xmlReader;
                throw new ImportException(e, $"{driverInfo.DriverName}\\{EntityType.Driver}", childNode)
                  { LineNumber = xmlInfo.LineNumber, LinePosition = xmlInfo.LinePosition };
              }
          }
      }
    }

    /// <summary>
    /// Static and shared by all instances. It pairs the XML attributes din, driverId and socketId
    /// with columns of driver.instances and their Npgsql types; for name, only one name is given.
    /// </summary>
    private static readonly PostgresDbEntity DriverInstanceEntity = new PostgresDbEntity(
      "driver",
      "driver.instances",
      new PostgresDbEntity.Field("din", "driver_instance_id", NpgsqlTypes.NpgsqlDbType.Integer),
      new PostgresDbEntity.Field("driverId", "driver_type_id", NpgsqlTypes.NpgsqlDbType.Integer),
      new PostgresDbEntity.Field("socketId", "driver_host_id", NpgsqlTypes.NpgsqlDbType.Integer),
      new PostgresDbEntity.Field("name", NpgsqlTypes.NpgsqlDbType.Varchar)
    );

    /// <summary>
    /// Inserts a single device row, always as active. The parent comes from the enclosing element's
    /// sdn attribute, so the device's position in the XML tree decides the device hierarchy.
    /// </summary>
    private static void InsertDevice(NpgsqlConnection connection, XElement deviceNode)
    {
      // в parentNode может придти описание драйвера
      using (var command = new NpgsqlCommand(
        @"insert into driver.devices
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
   :pSpecificParams)",
        connection)
      )
      {
        command.Parameters.AddWithValue("pSdn", NpgsqlTypes.NpgsqlDbType.Integer, deviceNode.GetInt("sdn"));
        command.Parameters.AddWithValue("pName", NpgsqlTypes.NpgsqlDbType.Varchar, deviceNode.GetString("name"));
        command.Parameters.AddWithValue("pDin", NpgsqlTypes.NpgsqlDbType.Integer, deviceNode.GetInt("din"));
        command.Parameters.AddWithValue("pDevType", NpgsqlTypes.NpgsqlDbType.Integer, deviceNode.GetInt("devType"));
        // A missing address attribute leaves the default, so the device is stored with address 0.
        var address = 0;
        deviceNode.OptionalGetInt("address", ref address);
        command.Parameters.AddWithValue("pAddress", NpgsqlTypes.NpgsqlDbType.Integer, address);
        command.Parameters.AddWithValue("pVisible", NpgsqlTypes.NpgsqlDbType.Boolean, deviceNode.GetBool("visible"));
        command.Parameters.AddWithValue("pIsActive", NpgsqlTypes.NpgsqlDbType.Boolean, true);
        // A device under <comPort sdn="12"> gets parent 12. A root element, or a parent without
        // sdn, gives -1, which becomes NULL; a parent with sdn="-1" also yields NULL. A
        // non-numeric sdn makes int.Parse throw.
        var parent = deviceNode.Parent == null
          ? -1
          : deviceNode.Parent.Attribute("sdn") == null
            ? -1
            : int.Parse(deviceNode.Parent.Attribute("sdn").Value);

        command.Parameters.AddWithValue("pParent", NpgsqlTypes.NpgsqlDbType.Integer,
          parent == -1 ? DBNull.Value : (object)parent);
        // Only the inner SpecificParams element inside the outer one is stored, with its own tag.
        // If the outer element or the inner one is missing, NULL is stored.
        var outerSpecificParams = deviceNode.Element("SpecificParams");
        XElement specificParams = null;
        if (outerSpecificParams != null)
          specificParams = outerSpecificParams.Element("SpecificParams");
        command.Parameters.AddWithValue("pSpecificParams", NpgsqlTypes.NpgsqlDbType.Text,
          specificParams?.ToString() ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Inserts the device, then walks its device children depth first, so each parent row is
    /// written before its children. The parent check skips only root elements, because children of
    /// the driver node always have a parent.
    /// </summary>
    private static void InsertDeviceWithDescendants(NpgsqlConnection connection, XElement deviceNode)
    {
      if (deviceNode.Parent == null)
        return;

      InsertDevice(connection, deviceNode);

      // Only children named device are followed; children with other names inside a device are not
      // inserted.
      foreach (var childDeviceDescription in deviceNode.Elements("device"))
        InsertDeviceWithDescendants(connection, childDeviceDescription);
    }

    /// <summary>
    /// Updates the parameters of this device if the description qualifies, then handles nested
    /// updateDevice elements the same way.
    /// </summary>
    private static void UpdateDeviceSpecificParamsWithDescendants(NpgsqlConnection connection, XElement description)
    {
      var sdn = description.GetInt("newSdn");
      var tag = description.GetString("tag");
      var outerSpecificParams = description.Element("SpecificParams");
      // All of these must hold: newSdn not -1, a non-empty tag and an outer SpecificParams. For
      // example, newSdn="-1" skips this node, and an outer element without an inner one also skips
      // the update.
      if (sdn != -1 && !string.IsNullOrEmpty(tag) && outerSpecificParams != null)
      {
        var specificParams = outerSpecificParams.Element("SpecificParams");
        if (specificParams != null)
          UpdateDeviceSpecificParams(connection, sdn, specificParams);
      }

      // Children are visited even when this node was skipped, so a qualifying descendant of a
      // skipped node is still updated.
      foreach (var updateDeviceNode in description.Elements("updateDevice"))
        UpdateDeviceSpecificParamsWithDescendants(connection, updateDeviceNode);
    }

    /// <summary>
    /// Replaces the stored parameters of one device. If no row has this device id, the statement
    /// updates nothing and raises no error.
    /// </summary>
    private static void UpdateDeviceSpecificParams(NpgsqlConnection connection, int sdn,
      XElement specificParams)
    {
      const string Sql = @"update driver.devices set specific_params = :pSpecificParams where device_id = :pSdn";
      using (var command = new NpgsqlCommand(Sql, connection))
      {
        // The XML text is stored as it is, like the insert paths store it.
        command.Parameters.AddWithValue("pSpecificParams", NpgsqlTypes.NpgsqlDbType.Text,
          specificParams.ToString());
        command.Parameters.AddWithValue("pSdn", NpgsqlTypes.NpgsqlDbType.Integer, sdn);

        command.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Set once in the constructor and read by each import method to get the driver list and the
    /// XML readers.
    /// </summary>
    private readonly IImportContext _importContext;

    #endregion
  }
}
