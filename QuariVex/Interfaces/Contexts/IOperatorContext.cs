using System.Collections.Generic;
using System.Xml.Linq;

namespace QuariVex.Interfaces.Contexts
{
    /// <summary>
    /// Контекст, содержащий информацию об операторах 
    /// </summary>
    public interface IOperatorContext
    {
        /// <summary>
        /// Операторы 
        /// </summary>
        IEnumerable<XElement> Operators { get; }
    }
}
