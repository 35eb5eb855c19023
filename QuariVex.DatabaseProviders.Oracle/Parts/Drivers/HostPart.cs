/*
 * Imports workstation rows into the Oracle NET table and pass-return settings from the export's
 * XML readers, then moves devices off socket port 0. The three handlers are exposed as named
 * operations. ImportHosts stores the value of the maxSocketId element in _maxSocketId, and
 * FixLocalHost takes the next port number from that field, so it depends on hosts having been read
 * first by the same instance. Each handler runs its blocking ADO.NET work on the thread pool
 * through Task.Run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Drivers
{
  public class HostPart : IImportPart
  {
    /// <summary>
    /// Describes the NET row written for each workstation element as three columns, each listed
    /// with its XML-side name and Oracle type. It is static, so all instances share it.
    /// </summary>
    private static readonly OracleDbEntity NetEntity = new OracleDbEntity(
      "workstation", "NET",
      new List<OracleDbEntity.Field>
      {
        new OracleDbEntity.Field("socketId", "SOCKETPORT", OracleDbType.Int32),
        new OracleDbEntity.Field("name", "COMPNAME", OracleDbType.Varchar2),
        new OracleDbEntity.Field("isUseForPassReturn", "USEFORPASSRETURN", OracleDbType.Int32)
      });

    private readonly IImportContext _importContext;

    /// <summary>
    /// Set while reading hosts and pre-incremented by FixLocalHost. It stays 0 if no maxSocketId
    /// element was read, and the new row then gets socket port 1.
    /// </summary>
    private int _maxSocketId;

    public HostPart(IImportContext importContext)
    {
      _importContext = importContext;
    }

    public IEnumerable<(string Name,
      Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
    {
      // FixLocalHost is listed after ImportHosts, which sets the _maxSocketId value that
      // FixLocalHost consumes.
      yield return ("ImportHosts", ImportHostsAsync);
      yield return ("ImportPassReturn", ImportPassReturnAsync);
      yield return ("FixLocalHost", FixLocalHostAsync);
    }

    private async Task FixLocalHostAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
    {
      progress.NotifyProgress("Обновление имени локального компьютера");
      await Task.Run(() =>
      {
        // If any device uses socket port 0, the block adds a NET row with a fresh port (for
        // example, maxSocketId 41 gives 42) and moves those devices to it. The port-0 NET row is
        // then deleted whether or not any devices moved, and the block commits its own work.
        using var command = new OracleCommand(
          @"declare
  deviceCount integer;
  newSocket   integer;
begin
  select count(*) into deviceCount from devices d where d.socketport = 0;
  if (deviceCount <> 0) then
    begin
      insert into Net
        (SOCKETPORT, Ip, Compname)
      values
        (:pSocketId,'255.255.255.0', 'OLD_LOCALHOST')
      returning socketport into newSocket;
      update devices d set d.socketport = newSocket where d.socketport = 0;
    end;
  end if;
  delete from net where socketport = 0;
  commit;
end;",
          (OracleConnection) connection) {BindByName = true};
        // The pre-increment both computes the new port and advances the shared counter.
        command.Parameters.Add("pSocketId", OracleDbType.Int32, ++_maxSocketId, ParameterDirection.Input);
        command.ExecuteNonQuery();
      }, token);
    }

    private async Task ImportPassReturnAsync(DbConnection connection, IProgressObserver progress,
      CancellationToken token)
    {
      progress.NotifyProgress("Импорт настроек возврата пропусков");
      await Task.Run(() =>
      {
        using var reader = _importContext.GetEntityReader(ExportEntityType.PassReturnConfig);
        while (reader.Read())
        {
          // Only these two element names are handled; the outer Read loop passes over any other
          // node.
          if (reader.Name == "insertTrigger" || reader.Name == "updateNetPassReturn")
          {
            // Loading the subtree consumes the whole element, so child values are taken from node
            // rather than from reader.
            var node = XElement.Load(reader.ReadSubtree());
            try
            {
              switch (reader.Name)
              {
                case "insertTrigger":
                {
                  int triggerId;
                  using (var cmd = new OracleCommand(
                    @"INSERT INTO SCRIPT_TRIGGER
  (SCNO, TRIGGER_TYPE)
VALUES
  (:pScNo, :pTriggerType) RETURNING TRIGGER_ID INTO :pTriggerId",
                    (OracleConnection) connection) {BindByName = true})
                  {
                    cmd.Parameters.Add("pScNo", OracleDbType.Int32, XmlHelper.GetInt(node, "scNo"),
                      ParameterDirection.Input);
                    // Every trigger created here is bound with trigger type 0.
                    cmd.Parameters.Add("pTriggerType", OracleDbType.Int32,
                      0, ParameterDirection.Input);

                    var triggerIdParam =
                      cmd.Parameters.Add("pTriggerId", OracleDbType.Int32, ParameterDirection.Output);
                    cmd.ExecuteNonQuery();
                    // The output parameter comes back as an OracleDecimal, so it is converted to
                    // int before being bound into the next insert.
                    triggerId = ((OracleDecimal) triggerIdParam.Value).ToInt32();
                  }

                  // INSERT ... SELECT writes one row for each MSGTYPES entry whose driver, code
                  // and device type match the subdevice sdn. It may insert none or several rows,
                  // and all of them share the new trigger id.
                  using (var messageTriggerCmd = new OracleCommand(
                    @"INSERT INTO DEVICE_MESSAGE_TRIGGER
  (TRIGGER_ID, SDN, MSGTYPE_ID, PARAMETERS)
  SELECT :pTriggerId, :pSdn, ID, :pParamValue
    FROM MSGTYPES
   WHERE DRIVERID = :pDriverId
     AND MESSAGECODE = :pMsgCode
     AND DEVICETYPE in
         (SELECT s.SUBDEVICETYPE FROM SUBDEVID s WHERE s.SDN = :pSdn)",
                    (OracleConnection) connection) {BindByName = true})
                  {
                    messageTriggerCmd.Parameters.Add("pTriggerId", OracleDbType.Int32, triggerId, ParameterDirection.Input);
                    messageTriggerCmd.Parameters.Add("pSdn", OracleDbType.Int32, XmlHelper.GetInt(node, "sdn"),
                      ParameterDirection.Input);
                    messageTriggerCmd.Parameters.Add("pParamValue", OracleDbType.Varchar2,
                      XmlHelper.GetString(node, "paramValue"), ParameterDirection.Input);
                    messageTriggerCmd.Parameters.Add("pDriverId", OracleDbType.Int32, XmlHelper.GetInt(node, "driverId"),
                      ParameterDirection.Input);
                    messageTriggerCmd.Parameters.Add("pMsgCode", OracleDbType.Int32, XmlHelper.GetInt(node, "msgCode"),
                      ParameterDirection.Input);

                    messageTriggerCmd.ExecuteNonQuery();
                  }

                  break;
                }
                case "updateNetPassReturn":
                  // Marks the workstation with the given socket port as using the unlock scenario.
                  // If no NET row has that port, nothing is updated and no error is raised.
                  using (var cmd = new OracleCommand(
                    @"UPDATE NET
 SET UNLOCKSCENARIO    = 1,
     PASSRETURNDOOR    = :pDoorSdn,
     PASSRETURNMESSAGE = :pMsgCode
 WHERE SOCKETPORT = :pSocketId",
                    (OracleConnection) connection) {BindByName = true})
                  {
                    cmd.Parameters.Add("pSocketId", OracleDbType.Int32, XmlHelper.GetInt(node, "socketId"),
                      ParameterDirection.Input);
                    cmd.Parameters.Add("pDoorSdn", OracleDbType.Int32, XmlHelper.GetInt(node, "doorSdn"),
                      ParameterDirection.Input);
                    cmd.Parameters.Add("pMsgCode", OracleDbType.Int32, XmlHelper.GetInt(node, "msgCode"),
                      ParameterDirection.Input);

                    cmd.ExecuteNonQuery();
                  }

                  break;
              }
            }
            catch (Exception ex)
            {
              // Any failure is rethrown as an ImportException carrying the element and the
              // reader's current line and column.
              var lineInfo = (IXmlLineInfo) reader;
              throw new ImportException(ex, ExportEntityType.PassReturnConfig.ToString(), node)
              {
                LineNumber = lineInfo.LineNumber,
                LinePosition = lineInfo.LinePosition
              };
            }
          }
        }
      }, token);
    }

    public async Task ImportHostsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
    {
      progress.NotifyProgress("Импорт рабочих станций");
      // Task.Run checks the token only before the delegate starts; the read loop itself does not
      // check it.
      await Task.Run(() =>
      {
        using var reader = _importContext.GetEntityReader(ExportEntityType.Workstations);
        while (reader.Read())
        {
          if (reader.Name == "workstation" || reader.Name == "maxSocketId")
          {
            var node = XElement.Load(reader.ReadSubtree());
            try
            {
              switch (reader.Name)
              {
                case "workstation":
                  NetEntity.Insert((OracleConnection) connection, node);
                  break;
                case "maxSocketId":
                  // Convert.ToInt32 throws on non-numeric text, and that exception is caught
                  // below. If the element appears more than once, the last value wins.
                  _maxSocketId = Convert.ToInt32(node.Value);
                  break;
              }
            }
            catch (Exception ex)
            {
              var lineInfo = (IXmlLineInfo) reader;
              throw new ImportException(ex, ExportEntityType.Workstations.ToString(), node)
              {
                LineNumber = lineInfo.LineNumber,
                LinePosition = lineInfo.LinePosition
              };
            }
          }
        }
      }, token);
    }
  }
}
