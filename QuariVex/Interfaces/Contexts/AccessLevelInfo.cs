namespace QuariVex.Interfaces.Contexts
{
    /// <summary>
    /// Структура с контекстной информацией, содержащейся в уровне доступа точек прохода
    /// </summary>
    public class AccessLevelInfo
    {
        /// <summary>
        /// Used as plain data with no checks.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
