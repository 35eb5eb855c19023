/*
 * Imports the organization tree into staff.dictvals from two export sections, both through one
 * entity mapping that also fills dv_parentid and the workplace columns. From the Organization
 * section, each org element is inserted itself and then each of its direct child elements. From
 * the OrganizationUncertain section, only the direct children are inserted. The two readers run
 * one after the other inside one thread-pool task, and any failure becomes an ImportException
 * naming the section and the element.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Staff
{
	public class OrganizationStructurePart : IImportPart
	{
		#region main

		private readonly IImportContext _importContext;

		public OrganizationStructurePart(IImportContext importContext)
		{
			this._importContext = importContext;
		}

		public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
		{
			yield return ("ImportOrganizationStructure",
				ImportOrganizationStructureAsync);
		}

		#endregion

		#region import organization structure PostgreSQL

		/// <summary>
		/// Writes to the same table as ordinary dictionary values: name and upName fill the value
		/// columns and parentId fills dv_parentid.
		/// </summary>
		private static readonly PostgresDbEntity OrganizationStructureEntity
			= new PostgresDbEntity("org",
				"staff.dictvals",
				new PostgresDbEntity.Field("id", "dictvalid", NpgsqlTypes.NpgsqlDbType.Integer),
				new PostgresDbEntity.Field("attributeId", "attributeid", NpgsqlTypes.NpgsqlDbType.Integer),
				new PostgresDbEntity.Field("name", "attributeval", NpgsqlTypes.NpgsqlDbType.Varchar),
				new PostgresDbEntity.Field("upName", "up_attributeval", NpgsqlTypes.NpgsqlDbType.Varchar),
				new PostgresDbEntity.Field("parentId", "dv_parentid", NpgsqlTypes.NpgsqlDbType.Integer),
				new PostgresDbEntity.Field("WORKPLACEORG", "workplaceorg", NpgsqlTypes.NpgsqlDbType.Varchar),
				new PostgresDbEntity.Field("WORKPLACEDEP", "workplacedep", NpgsqlTypes.NpgsqlDbType.Varchar));

		private async Task ImportOrganizationStructureAsync(DbConnection connection,
			IProgressObserver progress,
			CancellationToken token)
		{
			progress.NotifyProgress("Импорт структуры организации");
			await Task.Run(() =>
			{
				using (var reader = this._importContext.GetEntityReader(ExportEntityType.Organization))
				{
					while (reader.Read())
					{
						if (!reader.Name.Equals("org"))
						{
							continue;
						}

						XElement rootElement = XElement.Load(reader.ReadSubtree());
						try
						{
							// insert root element
							OrganizationStructureEntity.Insert((NpgsqlConnection)connection, rootElement);
						}
						catch (Exception e)
						{
							var li = (IXmlLineInfo)reader;
							throw new ImportException(e, ExportEntityType.Organization.ToString(),
								rootElement)
							{
								LineNumber = li.LineNumber,
								LinePosition = li.LinePosition
							};
						}

						// insert all children
						foreach (var element in rootElement.Elements())
						{
							// Elements() yields only direct children, whatever their names, so
							// grandchildren are not inserted here; each child's row is written
							// after its root's row.
							try
							{
								OrganizationStructureEntity.Insert((NpgsqlConnection)connection,
									element);
							}
							catch (Exception e)
							{
								// The outer reader has already consumed the whole org subtree, so
								// this position is the reader's, not the failing child's.
								var li = (IXmlLineInfo)reader;
								throw new ImportException(e, ExportEntityType.Organization.ToString(), element)
								{
									LineNumber = li.LineNumber,
									LinePosition = li.LinePosition
								};
							}
						}
					}
				}

				// This section is opened only after the first reader is disposed; its org root is
				// never inserted, only each direct child.
				using (var reader = this._importContext.GetEntityReader(ExportEntityType.OrganizationUncertain))
				{
					while (reader.Read())
					{
						if (!reader.Name.Equals("org"))
						{
							continue;
						}

						XElement rootElement = XElement.Load(reader.ReadSubtree());
						foreach (var element in rootElement.Elements())
						{
							try
							{
								OrganizationStructureEntity.Insert((NpgsqlConnection)connection, element);
							}
							catch (Exception e)
							{
								var li = (IXmlLineInfo)reader;
								throw new ImportException(e, ExportEntityType.OrganizationUncertain.ToString(), element)
								{
									LineNumber = li.LineNumber,
									LinePosition = li.LinePosition
								};
							}
						}
					}
				}
			}, token);
		}

		#endregion
	}
}
