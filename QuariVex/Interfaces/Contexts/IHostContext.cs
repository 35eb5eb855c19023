namespace QuariVex.Interfaces.Contexts
{
    /// <summary>
    /// Контекст для работы с рабочими станциями
    /// </summary>
    public interface IHostContext : IEntityContext
    {
        /// <summary>
        /// Получить новый socketId по старому socketId
        /// В случае конфликта возвращат перенумерованный socketId
        /// </summary>
        /// <param name="oldSocketId">Старый socketId</param>
        /// <returns>Новый socketId</returns>
        int GetNewSocketIdByOldSocketId(int oldSocketId);
    }
}
