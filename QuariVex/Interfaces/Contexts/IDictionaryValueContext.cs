/*
 * Shares a settable maximum dictionary value id and a read-only default return reason id.
 */
namespace QuariVex.Interfaces.Contexts
{
    public interface IDictionaryValueContext : IEntityContext
    {
        int MaxDictValId { get; set; }

        int DefaultReturnReasonId { get; }
    }
}
