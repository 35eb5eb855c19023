using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using VersionConverter;
using VersionConverter.Common;
using VersionConverter.Common.Entities;

namespace QuariVex
{
    /// <summary>
    /// The files of one import. During preparation the preparers read the export folder and write
    /// a fresh prepared folder; during the import the parts read the prepared files, and the raw
    /// entities that no preparer writes straight from the export folder.
    /// </summary>
    public class ImportContext : IImportContext
    {
        private const string DriversFolder = "Drivers";
        private const string DriversManifest = "Drivers.xml";
        private const string PinCodeChangesFile = "PinCodeChanges.txt";

        /// <summary>
        /// Entities that the parts read from the export folder: no preparer writes them.
        /// </summary>
        private static readonly HashSet<ExportEntityType> RawEntities = new HashSet<ExportEntityType>
        {
            ExportEntityType.MapSet,
            ExportEntityType.AdditionalField,
            ExportEntityType.Card,
            ExportEntityType.DoorZone,
            ExportEntityType.Holiday,
            ExportEntityType.TimeZone,
            ExportEntityType.OperPriv,
            ExportEntityType.PassNumerationState
        };

        public IDatabaseProvider DbProvider { get; private set; }

        public bool MigrateVideoDriver { get; private set; }

        public string ExportFolder { get; private set; }

        public string PreparedFolder { get; private set; }

        /// <summary>
        /// False while the preparers run, true once the provider's parts read the prepared files.
        /// </summary>
        public bool IsImportPhase { get; set; }

        /// <summary>
        /// Starts a new import in the preparation phase, with a fresh prepared folder.
        /// </summary>
        public void Start(string exportFolder, bool migrateVideoDriver, IDatabaseProvider dbProvider)
        {
            ExportFolder = exportFolder;
            MigrateVideoDriver = migrateVideoDriver;
            DbProvider = dbProvider;
            PreparedFolder = Path.Combine(Path.GetTempPath(), "QuariVex", DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
            Directory.CreateDirectory(PreparedFolder);
            IsImportPhase = false;
        }

        public XmlTextReader GetEntityReader(ExportEntityType entityType)
        {
            var path = GetReadPath(entityType);
            return File.Exists(path) ? new XmlTextReader(path) : null;
        }

        public XmlWriter GetEntityWriter(ExportEntityType entityType)
        {
            return CreateWriter(Path.Combine(PreparedFolder, GetFileName(entityType)));
        }

        public XElement LoadEntity(ExportEntityType entityType)
        {
            var path = GetReadPath(entityType);
            return File.Exists(path) ? XElement.Load(path) : null;
        }

        /// <summary>
        /// The drivers listed in the export's manifest Drivers/Drivers.xml
        /// (&lt;driverList&gt;&lt;driver name="Elsys" driverId="256"/&gt;...&lt;/driverList&gt;), the same in both
        /// phases; empty when there is no manifest.
        /// </summary>
        public IEnumerable<DriverInfo> GetDriversInfo(IProgressObserver progress)
        {
            var path = Path.Combine(ExportFolder, DriversFolder, DriversManifest);
            if (!File.Exists(path))
                return Enumerable.Empty<DriverInfo>();
            return XElement.Load(path).Elements("driver")
                .Select(x => new DriverInfo { DriverName = (string)x.Attribute("name"), DriverId = (int)x.Attribute("driverId") })
                .ToList();
        }

        public XmlReader GetDriverSavedInfoReader(string driverName, EntityType entityType)
        {
            var path = Path.Combine(IsImportPhase ? PreparedFolder : ExportFolder, DriversFolder, driverName, GetFileName(entityType));
            return File.Exists(path) ? new XmlTextReader(path) : null;
        }

        public XmlWriter GetDriverSavedInfoWriter(string driverName, EntityType entityType)
        {
            return CreateWriter(Path.Combine(PreparedFolder, DriversFolder, driverName, GetFileName(entityType)));
        }

        public void SavePinCodeChanges(IEnumerable<string> changes)
        {
            var lines = changes.ToList();
            var path = Path.Combine(PreparedFolder, PinCodeChangesFile);
            File.WriteAllLines(path, lines, Encoding.UTF8);
            Logger.WriteMessage($"Изменения PIN-кодов сохранены в файл \"{path}\":");
            foreach (var line in lines)
                Logger.WriteMessage(line);
        }

        private string GetReadPath(ExportEntityType entityType)
        {
            var folder = IsImportPhase && !RawEntities.Contains(entityType) ? PreparedFolder : ExportFolder;
            return Path.Combine(folder, GetFileName(entityType));
        }

        private static XmlWriter CreateWriter(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return XmlWriter.Create(path, new XmlWriterSettings { Indent = true });
        }

        /// <summary>
        /// The file of an entity is named by the first declared member with its value, so every
        /// alias reaches the same file.
        /// </summary>
        private static string GetFileName<T>(T entityType) where T : Enum
        {
            var field = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static)
                .First(x => x.GetValue(null).Equals(entityType));
            return field.Name + ".xml";
        }
    }
}
