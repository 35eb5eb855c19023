/*
 * Loads the organization tree into DICTVALS, the same table the dictionary value import writes,
 * using one mapping for every level. From the Organization export, each org element is inserted
 * itself and then each of its direct child elements. From the OrganizationMovedUp export, only the
 * direct children are inserted. Nothing is deleted here, and the dictionary value import removes
 * every DICTVALS row with a positive id, so these rows survive only if that import runs first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Oracle.ManagedDataAccess.Client;

using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Staff
{
    /// <summary>
    /// Хранит методы импорта структуры организации
    /// </summary>
    public class OrganizationStructurePart : IImportPart
    {
        private readonly IImportContext _importContext;

        public OrganizationStructurePart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        /// <summary>
        /// One mapping serves the outer records and their children alike. parentId fills
        /// DV_PARENTID, while WORKPLACEORG and WORKPLACEDEP use their column names as XML names
        /// too.
        /// </summary>
        private static readonly OracleDbEntity OrganizationStructureEntity = new OracleDbEntity(
            "org", "DICTVALS",
            new OracleDbEntity.Field("id", "DICTVALID", OracleDbType.Int32),
            new OracleDbEntity.Field("attributeId", "ATTRIBUTEID", OracleDbType.Int32),
            new OracleDbEntity.Field("name", "ATTRIBUTEVAL", OracleDbType.Varchar2),
            new OracleDbEntity.Field("upName", "UP_ATTRIBUTEVAL", OracleDbType.Varchar2),
            new OracleDbEntity.Field("parentId", "DV_PARENTID", OracleDbType.Int32),
            new OracleDbEntity.Field("WORKPLACEORG", "WORKPLACEORG", OracleDbType.Varchar2),
            new OracleDbEntity.Field("WORKPLACEDEP", "WORKPLACEDEP", OracleDbType.Varchar2)
        );

        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            yield return ("ImportOrganizationStructure", ImportOrganizationStructureAsync);
        }

        public async Task ImportOrganizationStructureAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт структуры организации");

            // The token is only checked by Task.Run before the delegate starts. Both export
            // readers are then consumed to the end, one after the other.
            await Task.Run(() =>
            {
                using (var reader = _importContext.GetEntityReader(ExportEntityType.Organization))
                {
                    while (reader.Read())
                    {
                        if (reader.Name.Equals("org"))
                        {
                            var orgRecord = System.Xml.Linq.XElement.Load(reader.ReadSubtree());

                            try
                            {
                                // The outer record is inserted before its children. If this insert
                                // fails, the exception ends the import before any child is tried.
                                OrganizationStructureEntity.Insert((OracleConnection) connection, orgRecord);
                            }
                            catch (Exception e)
                            {
                                var info = (IXmlLineInfo) reader;
                                throw new ImportException(e, ExportEntityType.Organization.ToString(), orgRecord)
                                {
                                    LineNumber = info.LineNumber,
                                    LinePosition = info.LinePosition
                                };
                            }

                            // Elements() yields only direct children, whatever their element
                            // names. Deeper descendants are not inserted by this loop.
                            foreach (var orgNode in orgRecord.Elements())
                            {
                                try
                                {
                                    OrganizationStructureEntity.Insert((OracleConnection) connection, orgNode);
                                }
                                catch (Exception e)
                                {
                                    // The position comes from the outer reader, so every child of
                                    // one org element reports the same line and position.
                                    var info = (IXmlLineInfo) reader;
                                    throw new ImportException(e, ExportEntityType.Organization.ToString(), orgNode)
                                    {
                                        LineNumber = info.LineNumber,
                                        LinePosition = info.LinePosition
                                    };
                                }
                            }
                        }
                    }
                }

                // This second pass starts only after the whole Organization export has been read.
                // A failure in the first pass therefore means it never runs.
                using (var reader = _importContext.GetEntityReader(ExportEntityType.OrganizationMovedUp))
                {
                    while (reader.Read())
                    {
                        if (reader.Name.Equals("org"))
                        {
                            var orgRecord = System.Xml.Linq.XElement.Load(reader.ReadSubtree());

                            // Here the outer org element is never inserted; only its direct
                            // children are written, each through the same mapping.
                            foreach (var orgNode in orgRecord.Elements())
                            {
                                try
                                {
                                    OrganizationStructureEntity.Insert((OracleConnection) connection, orgNode);
                                }
                                catch (Exception e)
                                {
                                    var info = (IXmlLineInfo) reader;
                                    // The error names OrganizationMovedUp, which tells it apart
                                    // from a failure in the first pass over org elements.
                                    throw new ImportException(e, ExportEntityType.OrganizationMovedUp.ToString(), orgNode)
                                    {
                                        LineNumber = info.LineNumber,
                                        LinePosition = info.LinePosition
                                    };
                                }
                            }
                        }
                    }
                }
            }, token);
        }
    }
}
