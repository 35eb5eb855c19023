namespace VersionConverter.Common.Entities
{
    /// <summary>A driver of the export: its folder name and driver type.</summary>
    public class DriverInfo
    {
        public string DriverName { get; set; }

        public int DriverId { get; set; }
    }
}
