namespace VersionConverter.Common
{
    /// <summary>
    /// A driver's saved files (Drivers/&lt;driver name&gt;/). Each file is declared once under the
    /// name of its file; the other names used for it follow as aliases with the same value.
    /// </summary>
    public enum EntityType
    {
        Driver,
        DriverInfo = Driver,
        DeviceGroup,
        DeviceGroups = DeviceGroup,
        OpsGroup,
        OpsGroups = OpsGroup,
        OperationGroup = OpsGroup,
        Profile,
        Profiles = Profile,
        DeviceType,
        Link,
        PassInfo,
    }
}
