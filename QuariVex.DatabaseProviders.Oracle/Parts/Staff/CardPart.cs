/*
 * Replaces the access cards in the Oracle CARD table with those from the Cards export. It deletes
 * every row with a positive CARDID, then reads the export and inserts one row per card element
 * through the static CardEntity mapping. GetOperationsHandlers exposes this work as ImportCards,
 * so the caller decides when it runs. All of the work happens in a single Task.Run delegate on the
 * connection it is given.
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
    /// Хранит методы импорта карт
    /// </summary>
    public class CardPart : IImportPart
    {
        private readonly IImportContext _importContext;

        public CardPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            yield return ("ImportCards", ImportCardsAsync);
        }

        private Task ImportCardsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            // The token is only observed by Task.Run before the delegate starts. Once the delete
            // and the read loop are running, they do not check it.
            return Task.Run(() =>
            {
                progress.NotifyProgress("Удаление ранее добавленных карт доступа");

                // Only rows with a positive CARDID are removed, so cards with a zero or negative
                // id stay in the table alongside the imported ones.
                using (var command = new OracleCommand("DELETE FROM CARD WHERE CARDID > 0", (OracleConnection) connection))
                {
                    command.ExecuteNonQuery();
                }

                progress.NotifyProgress("Импорт карт доступа");

                using (var reader = _importContext.GetEntityReader(ExportEntityType.Cards))
                {
                    while (reader.Read())
                    {
                        if (reader.Name.Equals("card"))
                        {
                            var card = System.Xml.Linq.XElement.Load(reader.ReadSubtree());

                            try
                            {
                                CardEntity.Insert((OracleConnection) connection, card);
                            }
                            catch (Exception e)
                            {
                                // Line and position are taken from the outer reader after the
                                // card's subtree has been loaded. They therefore point at where
                                // reading stopped, not at the element's start tag.
                                var info = (IXmlLineInfo) reader;
                                throw new ImportException(e, ExportEntityType.Cards.ToString(), card) {LineNumber = info.LineNumber, LinePosition = info.LinePosition};
                            }
                        }
                    }
                }
            }, token);
        }
        
        private static readonly OracleDbEntity CardEntity = new OracleDbEntity(
            "card", "CARD", 
            new OracleDbEntity.Field("id", "CARDID", OracleDbType.Int32),
            new OracleDbEntity.Field("cardNo", "FULLCARDCODE", OracleDbType.Varchar2, x => long.Parse(x).ToString("X").PadLeft(12, '0')),
            new OracleDbEntity.Field("domain", "CARDDOMAIN", OracleDbType.Int32),
            new OracleDbEntity.Field("abbr", "CARDABBR", OracleDbType.Varchar2),
            new OracleDbEntity.Field("status", "CARDSTATUS", OracleDbType.Int32)
        );

    }
}
