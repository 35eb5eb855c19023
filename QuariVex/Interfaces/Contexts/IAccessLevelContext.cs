namespace QuariVex.Interfaces.Contexts
{
    /// <summary>
    /// Контекст, содержащий информацию об уровне доступа создаваемых точек прохода
    /// </summary>
    public interface IAccessLevelContext : IEntityContext
    {
        /// <summary>
        /// Получить пустой уровень доступа, если его еще нет - создать
        /// </summary>
        /// <returns>Контейнер, содержащий информацию об уровне доступа точек прохода</returns>
        AccessLevelInfo GetEmptyAccessLevel();
    }
}
