namespace VersionConverter.Common.Entities
{
    /// <summary>An instance of a driver type on a host.</summary>
    public class DriverInstance
    {
        public int Din { get; set; }

        public int Socket { get; set; }

        public string Name { get; set; }

        public int DriverId { get; set; }
    }
}
