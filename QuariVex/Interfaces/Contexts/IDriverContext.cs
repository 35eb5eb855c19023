using System.Collections.Generic;
using VersionConverter.Common.Entities;

namespace QuariVex.Interfaces.Contexts
{
    /// <summary>
    /// Содержит информацию о драйверах, к которым привязаны смс
    /// </summary>
    public interface IDriverContext : IEntityContext
    {
        /// <summary>
        /// Словарь, содержащий карту
        /// Key - идентификатор записи в таблице мета-пропусков
        /// Value - объект, содержащий данные из мета пропуска
        /// </summary>
        IReadOnlyDictionary<int, PassInfo> PassInfoMap { get; }

        /// <summary>
        /// Получить структуру PassInfo по идентификатору записи в таблице мета-пропусков
        /// </summary>
        /// <param name="passId">Идентификатор записи в таблице мета-пропусков</param>
        /// <returns>Структура PassInfo</returns>
        PassInfo GetPassInfo(int passId);

        /// <summary>
        /// Получить новый SDN по старому SDN
        /// </summary>
        /// <param name="oldSdn">Старый SDN</param>
        /// <returns>Новый SDN</returns>
        int GetNewSdnByOldSdn(int oldSdn);

        /// <summary>
        /// Получить код сообщения для подсистемы драйверов
        /// </summary>
        /// <param name="driverType">Тип драйвера</param>
        /// <param name="devType">Тип устройства из старой версии</param>
        /// <param name="oldMessageCode">Код сообщения из старой версии</param>
        /// <returns>Новый код сообщения для подсистемы драйверов</returns>
        int GetMessageCode(int driverType, int devType, int oldMessageCode);

        /// <summary>
        /// Получить код сообщения для подсистемы драйверов по старому SDN устройства
        /// </summary>
        /// <param name="devType">Тип устройства из старой версии</param>
        /// <param name="oldSdn">Старый SDN устройства</param>
        /// <param name="oldMessageCode">Код сообщения из старой версии</param>
        /// <returns>Новый код сообщения для подсистемы драйверов</returns>
        int GetMessageCode(int devType, ref int oldSdn, int oldMessageCode);

        /// <summary>
        /// Получить идентификатор драйвера по старому SDN
        /// </summary>
        /// <param name="oldSdn">Старый SDN</param>
        /// <returns>Идентификатор драйвера</returns>
        int GetDriverTypeByOldSdn(int oldSdn);

        /// <summary>
        /// Получить код действия в драйвере
        /// </summary>
        /// <param name="devType">Тип устройства из старой версии</param>
        /// <param name="oldSdn">Старый SDN</param>
        /// <param name="oldActionCode">Код действия из старой версии</param>
        /// <returns>Новый код действия в драйвере</returns>
        int GetActionCode(int devType, ref int oldSdn, int oldActionCode);

        /// <summary>
        ///Получить новый id программы управления по старому id
        /// </summary>
        /// <param name="id">Старый id программы управления</param>
        /// <returns>Новый id программы управления</returns>
        int GetOpsGroupId(int id);

        /// <summary>
        /// Получить новый идентификатор для следующего устройства
        /// </summary>
        /// <returns>Идентификатор для следующего устройства</returns>
        int GetNextDeviceId();

        /// <summary>
        /// Получить новый идентификатор для следующего экземпляра драйвера
        /// </summary>
        /// <returns>Идентификатор для следующего экземпляра драйвера</returns>
        int GetNextDriverInstanceId();

        /// <summary>
        /// Получить видео драйверы
        /// </summary>
        /// <param name="driverId">id драйвера</param>
        /// <returns>Видео драйверы</returns>
        ICollection<DriverInstance> GetVideoDriverInstances(int driverId);

        /// <summary>
        /// Получить устройство-заглушку драйвера
        /// </summary>
        /// <param name="din">Id экземпляра драйвера</param>
        /// <returns>Устройство-заглушка драйвера</returns>
        Device GetVideoDriverLogicDevice(int din);

        /// <summary>
        /// Получить устройство из таблицы драйвера
        /// </summary>
        /// <param name="sdn">Идентификатор устройства</param>
        /// <returns>Устройство из таблицы драйвера</returns>
        Device GetVideoDriverDevice(int sdn);
    }
}
