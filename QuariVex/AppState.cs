namespace QuariVex
{
    /// <summary>
    /// Шаги мастера импорта, в порядке их следования
    /// </summary>
    public enum AppState
    {
        Parameters,
        SetupEnded,
        Import,
        Ended,
        Failed,
        Exit
    }
}
