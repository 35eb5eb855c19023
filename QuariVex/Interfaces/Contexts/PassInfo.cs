namespace QuariVex.Interfaces.Contexts
{
    /// <summary>
    /// Контейнер для создание новой записи в таблице мета-пропусков
    /// </summary>
    public class PassInfo
    {
        /// <summary>
        /// PassId is fixed at construction, while the other fields may be changed later.
        /// </summary>
        public readonly int PassId;

        public IdentificationType IdentificationType;

        public string Pin;

        public long CardNumber;
        
        public int OpsGroupId;

        public int ProfileId;

        /// <summary>
        /// Флаг, позволяющий определить, содержит ли пропуск параметры (контроллеры) C2000 или это пропуск только для BioSmart
        /// </summary>
        public bool HasC2000Data => CardNumber != -1 || OpsGroupId != -1 || Pin != "" || IdentificationType != IdentificationType.Undefined;

        public PassInfo(int passId, int profileId, IdentificationType identificationType, int opsGroupId, long cardNumber, string pin)
        {
            IdentificationType = identificationType;
            ProfileId = profileId;
            OpsGroupId = opsGroupId;
            CardNumber = cardNumber;
            Pin = pin;
            PassId = passId;
        }
    }
}
