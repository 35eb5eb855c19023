/*
 * Builds an in-memory map from card id to card number out of the card export and issues new cards
 * on request. PrepareCardsAsync writes no output; it records each card's id and number and tracks
 * the largest id. GetNewCard numbers new cards above that largest id, adds them to the same map
 * and returns the element for the caller to write. GetCardNo answers lookups from the map.
 * ResetContext, which the constructor also calls, restores the starting state with a single entry
 * for id 0.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using QuariVex.Interfaces;
using QuariVex.Interfaces.Contexts;
using VersionConverter.Common;

namespace QuariVex.Preparers.Staff
{
    /// <summary>
    ///     Подготовщик данных о картах доступа
    /// </summary>
    public class CardPreparer : IImportPreparer, ICardContext, IEntityContext
    {
        private readonly IImportContext _importContext;
        
        /// <summary>
        /// Largest card id read or issued; each new card takes the next id above it.
        /// </summary>
        private int _maxCardId;
        /// <summary>
        /// Never null once constructed, because the constructor calls ResetContext.
        /// </summary>
        private Dictionary<int, long> _cardIdFullCardCodeMap;

        /// <summary>
        ///     .Ctor
        /// </summary>
        public CardPreparer(IImportContext importContext)
        {
            _importContext = importContext;
            
            ResetContext();
        }

        #region Реализация IImportPreparer

        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)>
            GetOperationsHandlers()
        {
            yield return ("PrepareCards", PrepareCardsAsync);
        }

        #endregion
        
        #region Реализация ICardContext

        /// <summary>
        ///     Добавить соответствие между идентификатором карты и ее номером
        /// </summary>
        /// <param name="cardId">Новый идентификатор карты</param>
        /// <param name="cardNo">Номер карты</param>
        private void AddCardIdCardNoConformity(int cardId, long cardNo)
        {
            // Indexer assignment replaces an earlier number for the same id instead of throwing on
            // a duplicate key.
            _cardIdFullCardCodeMap[cardId] = cardNo;
        }

        public long GetCardNo(int cardId)
        {
            // An unknown id gives -1. Id 0 gives 0 because of the entry seeded by ResetContext.
            return !_cardIdFullCardCodeMap.TryGetValue(cardId, out var cardNo) ? -1 : cardNo;
        }

        public (int, XElement) GetNewCard(long cardNo, int domain, string abbr, int status)
        {
            // Pre-increment: after cards up to id 15 have been read, the first new card gets 16
            // and the next gets 17.
            var newCardId = ++_maxCardId;
            
            AddCardIdCardNoConformity(newCardId, cardNo);

            // Written as upper-case hex padded to 12 digits, so 255 becomes "0000000000FF". Longer
            // values keep all their digits, since PadLeft never truncates.
            var cardNoStr = cardNo.ToString("X").PadLeft(12, '0');

            var card = new XElement("card",
                new XAttribute("id", newCardId),
                new XAttribute("cardNo", cardNoStr),
                new XAttribute("domain", domain),
                new XAttribute("abbr", abbr),
                new XAttribute("status", status));

            // Returns the id with the element; this class never writes the element anywhere.
            return (newCardId, card);
        }

        #endregion

        #region Реализация IEntityContext

        /// <summary>
        ///     Подготовить контекст по {@link ExportEntityType#CARD}
        /// </summary>
        /// <param name="connection">Подготавливаемое подключение</param>
        /// <param name="progress">Наблюдатель прогресса</param>
        /// <param name="token">Маркер отмены операции</param>
        /// <returns>Задача преобразования</returns>
        public async Task PrepareCardsAsync(DbConnection connection, IProgressObserver progress,
            CancellationToken token)
        {
            progress.NotifyProgress("Подготовка контекста карт доступа");

            await Task.Run(() =>
                {
                    using (var reader = _importContext.GetEntityReader(ExportEntityType.CARD))
                    {
                        while (reader.Read())
                        {
                            if (!reader.Name.Equals("card"))
                            {
                                continue;
                            }

                            var card = XElement.Load(reader.ReadSubtree());

                            try
                            {
                                var id = card.GetInt("id");
                                // Keeps ids issued later by GetNewCard above every imported id.
                                _maxCardId = Math.Max(_maxCardId, id);

                                // A later card with the same id overwrites the number recorded
                                // earlier.
                                AddCardIdCardNoConformity(id, card.GetLong("cardNo"));
                            }
                            catch (Exception ex)
                            {
                                // Wraps any failure with the card element and the reader's current
                                // position; reading stops there.
                                var lineInfo = (IXmlLineInfo) reader;
                                throw new ImportException(ex, ExportEntityType.CARD.ToString(), card)
                                {
                                    LineNumber = lineInfo.LineNumber,
                                    LinePosition = lineInfo.LinePosition
                                };
                            }
                        }
                    }
                },
                token);
        }

        #endregion

        #region Реализация IResettableContext
        
        public void ResetContext()
        {
            _maxCardId = 0;

            // The {0, 0} entry makes GetCardNo resolve id 0 to number 0 instead of -1.
            _cardIdFullCardCodeMap = new Dictionary<int, long>
            {
                {0, 0}
            };
        }

        #endregion
    }
}
