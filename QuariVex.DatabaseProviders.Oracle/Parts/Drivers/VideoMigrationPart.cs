/*
 * Runs the video driver migration step when the import context asks for it. Each adapter that
 * reports changes applies them through the context's provider and the connection, and then every
 * device row with the UtvDriverId driver number is deleted.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oracle.ManagedDataAccess.Client;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Drivers
{
  public class VideoMigrationPart : IImportPart
  {
    private const int UtvDriverId = 1879048192;

    private readonly IImportContext _importContext;
    private readonly IEnumerable<ICustomVideoDriverAdapter> _customAdapters;

    public VideoMigrationPart(IImportContext importContext, IEnumerable<ICustomVideoDriverAdapter> customAdapters)
    {
      _importContext = importContext;
      _customAdapters = customAdapters;
    }

    public IEnumerable<(string Name,
      Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
    {
      yield return ("ImportMigrationChanges", ImportMigrationChangesAsync);
    }

    private async Task ImportMigrationChangesAsync(DbConnection connection, IProgressObserver progress,
      CancellationToken token)
    {
      // When migration is off, the handler returns at once without reporting progress.
      if (!_importContext.MigrateVideoDriver)
        return;

      progress.NotifyProgress("Перенос видеодрайвера");
      await Task.Run(() =>
      {
        foreach (var adapter in _customAdapters.Where(x => x.HasChanges))
        {
          adapter.ImportChanges(_importContext.DbProvider, connection, progress);
        }
        // Runs after all the adapters, so if one of them throws, the delete is never reached. The
        // constant is interpolated into the SQL text rather than bound as a parameter.
        using (var cmd = new OracleCommand($"delete from DEVICES where DRIVERNO = {UtvDriverId}",
          (OracleConnection) connection))
          cmd.ExecuteNonQuery();
      }, token);
    }
  }
}
