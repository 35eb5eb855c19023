namespace VersionConverter.Common
{
    /// <summary>A view of a view model, registered under the view model's full type name.</summary>
    public interface IView
    {
    }
}
