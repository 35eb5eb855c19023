namespace QuariVex.Interfaces.Contexts
{
    /// <summary>
    /// Type перечисления, описывающий тип идентификации
    /// </summary>
    public enum IdentificationType
    {
        /// <summary>
        /// Undefined is what marks a pass with no identification data in HasC2000Data.
        /// </summary>
        Undefined = 0,
        Pin = 1,
        Card = 2,
        PinAndCard = 3
    }
}
