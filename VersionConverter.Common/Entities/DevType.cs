namespace VersionConverter.Common.Entities
{
    /// <summary>Device type codes of the target system.</summary>
    public enum DevType
    {
        Driver = 0,
        Camera = 1,
        VideoRegCamera = 37,
    }
}
