/*
 * Builds a tiny export in a temporary folder, starts an ImportContext on it, and checks which file
 * each reader opens before and after the import phase begins. Every export file carries id
 * "export", and every file written through the context's writers carries id "prepared", so the id
 * read back shows which one a reader opened. The constructor creates the export and, through
 * Start, the context's prepared folder. Dispose deletes both.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using VersionConverter.Common;
using Xunit;

namespace QuariVex.Tests.Start
{
    public class ImportContextTests : IDisposable
    {
        private readonly string _export = Path.Combine(Path.GetTempPath(), "QuariVexContext_" + Guid.NewGuid().ToString("N"));
        private readonly ImportContext _context = new ImportContext();

        public ImportContextTests()
        {
            Directory.CreateDirectory(Path.Combine(_export, "Drivers", "Elsys"));
            new XElement("personList", new XElement("person", new XAttribute("id", "export"))).Save(Path.Combine(_export, "Person.xml"));
            new XElement("cardList", new XElement("card", new XAttribute("id", "export"))).Save(Path.Combine(_export, "Card.xml"));
            new XElement("driverList", new XElement("driver", new XAttribute("id", "export"))).Save(Path.Combine(_export, "Drivers", "Elsys", "Driver.xml"));
            new XElement("driverList", new XElement("driver", new XAttribute("name", "Elsys"), new XAttribute("driverId", 256)))
                .Save(Path.Combine(_export, "Drivers", "Drivers.xml"));
            _context.Start(_export, true, null);
        }

        public void Dispose()
        {
            Directory.Delete(_export, true);
            Directory.Delete(_context.PreparedFolder, true);
        }

        /// <summary>
        /// Takes ownership of the reader and disposes it after loading. It returns the id attribute
        /// of the root's first child element, and First throws if the root has no children.
        /// </summary>
        private static string Id(System.Xml.XmlReader reader)
        {
            using (reader)
            {
                var root = XElement.Load(reader);
                return (string)root.Elements().First().Attribute("id");
            }
        }

        /// <summary>
        /// Writes a root holding one item with id "prepared" through the context's writer for that
        /// entity type.
        /// </summary>
        private void WritePrepared(ExportEntityType type, string root)
        {
            using (var writer = _context.GetEntityWriter(type))
                new XElement(root, new XElement("item", new XAttribute("id", "prepared"))).WriteTo(writer);
        }

        [Fact]
        public void PreparersReadTheExportAndPartsTheirPreparedFilesUnderEveryAlias()
        {
            WritePrepared(ExportEntityType.Person, "personList");
            using (var writer = _context.GetDriverSavedInfoWriter("Elsys", EntityType.Driver))
                new XElement("driverList", new XElement("driver", new XAttribute("id", "prepared"))).WriteTo(writer);

            // Before the import phase, readers return the export's own files even though prepared
            // ones have just been written.
            Assert.Equal("export", Id(_context.GetEntityReader(ExportEntityType.Person)));
            Assert.Equal("export", (string)_context.LoadEntity(ExportEntityType.Person).Element("person").Attribute("id"));
            Assert.Equal("export", Id(_context.GetDriverSavedInfoReader("Elsys", EntityType.Driver)));
            Assert.Null(_context.GetEntityReader(ExportEntityType.Holiday));

            // From here on, readers return prepared files where they exist. The prepared Person
            // file is read back as BPerson, and the prepared Elsys Driver file is read back as
            // DriverInfo.
            _context.IsImportPhase = true;

            Assert.Equal("prepared", Id(_context.GetEntityReader(ExportEntityType.BPerson)));
            Assert.Equal("prepared", Id(_context.GetDriverSavedInfoReader("Elsys", EntityType.DriverInfo)));
            // Cards are raw: no preparer writes them, so the parts read the export.
            Assert.Equal("export", Id(_context.GetEntityReader(ExportEntityType.Cards)));
            Assert.Null(_context.GetEntityReader(ExportEntityType.Pass));
            Assert.Null(_context.GetDriverSavedInfoReader("Elsys", EntityType.Profiles));
            Assert.Equal(new[] { ("Elsys", 256) }, _context.GetDriversInfo(null).Select(x => (x.DriverName, x.DriverId)).ToArray());
        }
    }
}
