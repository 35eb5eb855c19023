/*
 * Resettable context exposing the ids of inserted map devices as a sequence.
 */
using System.Collections.Generic;

namespace QuariVex.Interfaces.Contexts
{
    public interface IMapDeviceContext : IEntityContext
    {
        IEnumerable<int> InsertedMapDeviceIdList { get; }
    }
}
