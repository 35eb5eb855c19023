/*
 * Adds holidays to the HOLIDAYS table from the Holiday export. Each holiday element becomes one
 * row through a mapping of date, name and type to HDATE, NAME and HOLIDAYTYPE. Existing rows are
 * not deleted first, so running it again inserts the same holidays again. The work runs as one
 * Task.Run registered under ImportHolidays.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Oracle.ManagedDataAccess.Client;

using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Staff
{
    /// <summary>
    /// Хранит методы импорта праздничных дней
    /// </summary>
    public class HolidayPart : IImportPart
    {
        private readonly IImportContext _importContext;

        public HolidayPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        private static readonly OracleDbEntity HolidayEntity = new OracleDbEntity(
            "holiday", "HOLIDAYS",
            new OracleDbEntity.Field("date", "HDATE", OracleDbType.Date),
            new OracleDbEntity.Field("name", "NAME", OracleDbType.Varchar2),
            new OracleDbEntity.Field("type", "HOLIDAYTYPE", OracleDbType.Int32)
        );

        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            yield return ("ImportHolidays", ImportHolidaysAsync);
        }

        private async Task ImportHolidaysAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт праздничных дней");

            // The progress message is sent first. The token only stops the delegate before it
            // starts.
            await Task.Run(() =>
            {
                using (var reader = _importContext.GetEntityReader(ExportEntityType.Holiday))
                {
                    while (reader.Read())
                    {
                        if (reader.Name.Equals("holiday"))
                        {
                            var holiday = System.Xml.Linq.XElement.Load(reader.ReadSubtree());

                            try
                            {
                                HolidayEntity.Insert((OracleConnection) connection, holiday);
                            }
                            catch (Exception e)
                            {
                                // The position reported is where the outer reader stands after the
                                // holiday element was loaded.
                                var info = (IXmlLineInfo) reader;
                                throw new ImportException(e, ExportEntityType.Holiday.ToString(), holiday) {LineNumber = info.LineNumber, LinePosition = info.LinePosition};
                            }
                        }
                    }
                }
            }, token);
        }
    }
}
