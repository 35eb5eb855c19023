using System;
using System.Collections.Generic;

namespace QuariVex.Interfaces.Contexts
{
        /// <summary>
        /// Контекст, хранящий данные о программах управления точек прохода
        /// </summary>
        public interface IScriptContext : IEntityContext
        {
                 /// <summary>
                 /// Словарь, содержащий пары (номер секции, пустой/свой профиль) и/или (номер секции, свой профиль)
                 /// ключом является пара (номер секции, пустой/свой профиль), соответственно,
                 /// содержимое ключа: property1 - номер секции, property2 - пустой/свой
                 /// </summary>
                IReadOnlyDictionary<Tuple<int, string>, int> ScriptScNoRestrictProfilesSdnMap { get; }
        }
}
