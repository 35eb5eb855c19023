namespace QuariVex.Interfaces.Contexts
{
    /// <summary>
    /// Контекст, хранящий данные структуры организации
    /// </summary>
    public interface IOrganizationStructureContext : IEntityContext
    {
        /// <summary>
        /// Получить место работы по id подразделения
        /// </summary>
        /// <param name="departmentId">id подразделения</param>
        /// <returns>Место работы</returns>
        string GetWorkplace(int departmentId);
    }
}
