namespace QuariVex.Interfaces.Contexts
{
    /// <summary>
    /// Данные, используемые для формирования Ф.И.О. и места работы, в случае привязки к сотруднику
    /// </summary>
    public class PersonInfo
    {
        /// <summary>
        /// Neither argument is checked for null, and the values cannot change after construction.
        /// </summary>
        public PersonInfo(string fullName, string workPlace)
        {
            FullName = fullName;
            WorkPlace = workPlace;
        }

        /// <summary>
        /// Ф.И.О.
        /// </summary>
        public string FullName { get; }
        
        /// <summary>
        /// Место работы
        /// </summary>
        public string WorkPlace { get; }
    }
}
