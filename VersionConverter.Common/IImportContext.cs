using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using VersionConverter.Common.Entities;

namespace VersionConverter.Common
{
    /// <summary>
    /// The files of one import run: preparers read the export and write prepared files, the
    /// provider's parts read the prepared files (and the raw ones straight from the export).
    /// </summary>
    public interface IImportContext
    {
        IDatabaseProvider DbProvider { get; }

        bool MigrateVideoDriver { get; }

        /// <summary>Null when the export has no such file.</summary>
        XmlTextReader GetEntityReader(ExportEntityType entityType);

        XmlWriter GetEntityWriter(ExportEntityType entityType);

        /// <summary>The root element of the file.</summary>
        XElement LoadEntity(ExportEntityType entityType);

        IEnumerable<DriverInfo> GetDriversInfo(IProgressObserver progress);

        /// <summary>Null when the driver has no such file.</summary>
        XmlReader GetDriverSavedInfoReader(string driverName, EntityType entityType);

        XmlWriter GetDriverSavedInfoWriter(string driverName, EntityType entityType);

        void SavePinCodeChanges(IEnumerable<string> changes);
    }
}
