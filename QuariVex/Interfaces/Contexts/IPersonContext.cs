namespace QuariVex.Interfaces.Contexts
{
    /// <summary>
    /// Контекст, содержaщий все данные о сотрудниках
    /// </summary>
    public interface IPersonContext : IEntityContext
    {
        /// <summary>
        /// Получить данные Ф.И.О. и место работы, в случае привязки пропуска к сотруднику
        /// </summary>
        /// <param name="personId">Id сотрудника, к которому привязывается пропуск</param>
        /// <returns>Структура, содержащая Ф.И.О. и место работы</returns>
        PersonInfo GetPersonInfo(int personId);
    }
}
