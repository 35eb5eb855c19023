using System.Xml.Linq;

namespace QuariVex.Interfaces.Contexts
{
    /// <summary>
    /// Контекст, описывающий карты пропусков
    /// </summary>
    public interface ICardContext : IEntityContext
    {
        /// <summary>
        /// Получить номер карты по идентификатору
        /// </summary>
        /// <param name="cardId">Идентификатор карты</param>
        /// <returns>Номер карты</returns>
        long GetCardNo(int cardId);

        /// <summary>
        /// Сформировать новую запись о карте
        /// </summary>
        /// <param name="cardNo">Номер карты</param>
        /// <param name="domain">Домен карты</param>
        /// <param name="abbr">Название карты</param>
        /// <param name="status">Статус карты</param>
        /// <returns>Сформированная неализованная запись о карте</returns>
        (int NewCardId, XElement CardElement) GetNewCard(long cardNo, int domain, string abbr, int status);
    }
}
