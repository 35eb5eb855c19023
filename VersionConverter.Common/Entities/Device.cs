namespace VersionConverter.Common.Entities
{
    /// <summary>A device of a driver instance (one row of the devices table).</summary>
    public class Device
    {
        public int Sdn { get; set; }

        public int Address { get; set; }

        public bool IsActive { get; set; }

        /// <summary>The driver instance id.</summary>
        public int DeviceNo { get; set; }

        public int DeviceType { get; set; }

        public string Name { get; set; }

        public int? ParentId { get; set; }

        public bool Visible { get; set; }

        public SpecificParams SpecificParams { get; } = new SpecificParams();
    }
}
