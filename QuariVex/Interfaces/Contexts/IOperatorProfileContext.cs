/*
 * Resettable context mapping old operator profile ids to new ones, holding exported profile
 * elements by id and a settable maximum id.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace QuariVex.Interfaces.Contexts
{
    public interface IOperatorProfileContext : IEntityContext
    {
        IEnumerable<int> ProfilesOldIds { get; }

        int GetNewProfileId(int oldProfileId);

        IReadOnlyDictionary<int, XElement> ExportedProfilesMap { get; }

        int MaxProfileId { get; set; }
    }
}
