/*
 * Base contract for contexts whose accumulated state is cleared through ResetContext.
 */
namespace QuariVex.Interfaces.Contexts
{
    public interface IEntityContext
    {
        void ResetContext();
    }
}
