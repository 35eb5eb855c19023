/*
 * Supplies an ordered list of import operation names and turns XML element descriptions into
 * PostgreSQL rows. ImportOperationsDescriptor hands the names out as a queue in a fixed order.
 * PostgresDbEntity pairs an XML element name with a table and a set of Field mappings. Insert
 * walks the matching elements, converts each present attribute into a typed Npgsql parameter
 * through its field's converter, and runs one insert per element. Clear deletes every row from the
 * same table, and both work on the connection passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Npgsql;
using NpgsqlTypes;

namespace QuariVex.DatabaseProviders.PostgreSQL
{
    public class ImportOperationsDescriptor
    {
        /// <summary>
        /// A new queue is built on every call, so dequeuing from one result does not affect later
        /// callers; names come out in the listed order, from DisableTriggers first to
        /// ComputeStatistics last.
        /// </summary>
        public Queue<string> GetOperationsNamesQueue()
        {
            return new Queue<string>(new[]
            {
                "DisableTriggers",
                "ImportHosts",
                "ImportCards",
                "ImportDictionaryValues",
                "ImportOrganizationStructure",
                "ImportSystemDictionaryValues",
                "ImportAdditionalFields",
                "ImportPersons",
                "ImportAccessLevels",
                "ImportDrivers",
                "ImportPasses",
                "UpdateAccessLevelAlNo",
                "ImportHolidays",
                "ImportTimeZones",
                "ImportAccessLevelStructure",
                "ClearOperators",
                "ClearOperatorsProfiles",
                "ImportMapSets",
                "ImportMapContent",
                "ImportMaps",
                "ImportMapDevices",
                "ImportMapPolygons",
                "ImportOperatorsProfiles",
                "SetOperatorsProfilesPrivileges",
                "ImportOperators",
                "ImportDoorZones",
                "UpdateLastPlaces",
                "ImportDoorZoneDefinition",
                "ImportBConsts",
                "ImportGlobalParams",
                "ImportOperatorsPrivileges",
                "ImportScripts",
                "ImportScriptTriggers",
                "ImportScriptActions",
                "ImportMigrationChanges",
                "ImportPassReturn",
                "FixLocalHost",
                "ImportMessageProfiles",
                "ImportMessages",
                "SetDevicesPermissions",
                "SetProfilesByPrivilegesPermissions",
                "ImportPassNumerationSettings",
                "EnableTriggers",
                "UpdateSequences",
                "RebuildIndexes",
                "ComputeStatistics"
            });
        }
    }

    /// <summary>
    /// Класс представляет сущность, описываемую в xml (карта, устройства и тп...)
    /// В зависимости от описания, класс очищает таблицу и вставляет записи.
    /// </summary>
    public class PostgresDbEntity
    {
        /// <summary>
        /// Maps one XML attribute (DescriptionName) to one column (PostgresName) with its Npgsql
        /// type, plus a converter from the attribute text to the parameter value.
        /// </summary>
        public class Field
        {
            private readonly Func<string, object> _parameterConverter;

            public Field(string descriptionName, string postgresName, NpgsqlDbType dbType, Func<string, object> parameterConverter)
            {
                // A null converter falls back to DefaultConverter, which reads DbType only when
                // called, so assigning DbType after this line is fine.
                _parameterConverter = parameterConverter ?? DefaultConverter;
                DescriptionName = descriptionName;
                PostgresName = postgresName;
                DbType = dbType;
            }

            public Field(string descriptionName, string postgresName, NpgsqlDbType dbType)
            {
                _parameterConverter = DefaultConverter;
                DescriptionName = descriptionName;
                PostgresName = postgresName;
                DbType = dbType;
            }

            /// <summary>
            /// With a single name, the attribute name and the column name are the same.
            /// </summary>
            public Field(string name, NpgsqlDbType dbType) : this(name, name, dbType)
            {
            }

            public Field(string name, NpgsqlDbType dbType, Func<string, object> parameterConverter) : this(name, name, dbType, parameterConverter)
            {
            }

            public string DescriptionName { get; }

            public string PostgresName { get; }

            public NpgsqlDbType DbType { get; }

            /// <summary>
            /// Empty text becomes DBNull for every case except Boolean, where it becomes false, and
            /// the default branch, where it stays an empty string. Unparsable text throws
            /// VersionConverterException with code -1; for example "abc" for an Integer field
            /// throws, and "" gives DBNull.
            /// </summary>
            private object DefaultConverter(string value)
            {
                switch (DbType)
                {
                    case NpgsqlDbType.Varchar:
                    {
                        return value.Equals(string.Empty) ? (object)DBNull.Value : value;
                    }
                    case NpgsqlDbType.Integer:
                    case NpgsqlDbType.Smallint:
                    {
                        if (value.Equals(string.Empty)) return DBNull.Value;
                        int intValue;
                        // Smallint text is parsed into a 32-bit int as well, using the current
                        // culture.
                        if (!int.TryParse(value, out intValue))
                            throw new VersionConverter.Common.VersionConverterException(-1);
                        return intValue;
                    }
                    case NpgsqlDbType.Timestamp:
                    {
                        if (value.Equals(string.Empty)) return DBNull.Value;
                        DateTime dateValue;
                        if (!DateTime.TryParse(value, out dateValue))
                            throw new VersionConverter.Common.VersionConverterException(-1);
                        return dateValue;
                    }
                    case NpgsqlDbType.TimestampTZ:
                    {
                        if (value.Equals(string.Empty)) return DBNull.Value;
                        DateTime dateValue;
                        if (!DateTime.TryParse(value, out dateValue))
                            throw new VersionConverter.Common.VersionConverterException(-1);
                        // Unlike Timestamp, the parsed value is shifted to UTC. A text with no
                        // offset is treated as local time and moved by the machine's offset.
                        return dateValue.ToUniversalTime();
                    }
                    case NpgsqlDbType.Real:
                    {
                        if (value.Equals(string.Empty)) return DBNull.Value;
                        float realValue;
                        // Float style does not allow thousands separators, so "1,000" fails here.
                        // The Double case uses NumberStyles.Any and reads the same text as 1000.
                        if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out realValue))
                            throw new VersionConverter.Common.VersionConverterException(-1);
                        return realValue;
                    }
                    case NpgsqlDbType.Double:
                    {
                        if (value.Equals(string.Empty)) return DBNull.Value;
                        double doubleValue;
                        // Real and Double parse with the invariant culture (Double with
                        // NumberStyles.Any), so "1.5" reads the same on every machine; Integer and
                        // the timestamps use the current culture.
                        if (!double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out doubleValue))
                            throw new VersionConverter.Common.VersionConverterException(-1);
                        return doubleValue;
                    }
                    case NpgsqlDbType.Boolean:
                    {
                        // Matching is case-insensitive, so "TRUE" gives true. Any text other than
                        // the five listed, such as "yes", throws with the text in the message.
                        switch (value.ToLower())
                        {
                            case "": return false;
                            case "1": return true;
                            case "0": return false;
                            case "false": return false;
                            case "true": return true;
                            default:
                                throw new VersionConverter.Common.VersionConverterException(
                                    -1, $"Could not parse value to boolean: {value}");
                        }
                    }
                    case NpgsqlDbType.Bytea:
                    {
                        // Text that is not valid Base64 makes Convert.FromBase64String throw its
                        // own FormatException rather than VersionConverterException.
                        return value.Equals(string.Empty) ? (object)DBNull.Value : Convert.FromBase64String(value);
                    }
                    default:
                        // Any other type passes the raw string through unchanged.
                        return value;
                }
            }

            /// <summary>
            /// Uses the custom converter when one was given, otherwise DefaultConverter.
            /// </summary>
            public object GetParameterValue(string value)
            {
                return _parameterConverter(value);
            }
        }

        /// <summary>
        /// Element name searched for in the XML, matched against the element's local name.
        /// </summary>
        private readonly string _entityName;
        /// <summary>
        /// Inserted verbatim into the insert and delete SQL text.
        /// </summary>
        private readonly string _tableName;
        /// <summary>
        /// Keyed by attribute name, so each attribute maps to at most one column.
        /// </summary>
        private readonly Dictionary<string, Field> _fieldMap;

        /// <summary>
        /// The cast selects the IEnumerable overload, so the call forwards there instead of
        /// resolving back to this constructor.
        /// </summary>
        public PostgresDbEntity(string entityName, string tableName, params Field[] fields)
            : this(entityName, tableName, (IEnumerable<Field>)fields)
        {
        }

        public PostgresDbEntity(string entityName, string tableName, IEnumerable<Field> fields)
        {
            _entityName = entityName;
            _tableName = tableName;
            _fieldMap = new Dictionary<string, Field>();
            foreach (var field in fields)
            {
                // Two fields with the same DescriptionName make Dictionary.Add throw
                // ArgumentException here.
                _fieldMap.Add(field.DescriptionName, field);
            }
        }

        /// <summary>
        /// Лениво достает и вставляет сущности из файла
        /// Предполагаемое использование: xml-файл (последовательность &lt;Person/&gt;, &lt;Person/&gt;)
        /// </summary>
        public void Insert(NpgsqlConnection connection, XmlReader reader)
        {
            // If no element with this name lies below the current position, nothing is inserted.
            // Otherwise only that first match and its same-named siblings are processed, one row
            // each, in document order.
            if (!reader.ReadToDescendant(_entityName)) return;
            do
            {
                // ReadSubtree confines the load to the current element, so the outer reader can
                // move on to the next sibling afterwards.
                var description = System.Xml.Linq.XElement.Load(reader.ReadSubtree());
                Insert(connection, description);
            } 
            while (!reader.EOF && reader.ReadToNextSibling(_entityName));
        }

        /// <summary>
        /// Only the attributes present on the element become columns, so omitted columns take their
        /// table defaults. For example, with fields Id and Name, &lt;Person Id="5"/&gt; produces
        /// "insert into T (Id) values (:pId)" with the value 5.
        /// </summary>
        public void Insert(NpgsqlConnection connection, System.Xml.Linq.XElement description)
        {
            var importFields = new List<Field>();

            using (var insertCmd = connection.CreateCommand())
            {
                insertCmd.CommandType = System.Data.CommandType.Text;

                foreach (var field in _fieldMap.Values)
                {
                    var attribute = description.Attribute(field.DescriptionName);
                    // Conversion runs while parameters are collected, so a bad value throws before
                    // any SQL is sent for this element.
                    if (attribute != null)
                    {
                        importFields.Add(field);
                        insertCmd.Parameters.Add(new NpgsqlParameter($":p{field.PostgresName}", field.DbType)
                        {
                            Value = field.GetParameterValue(attribute.Value),
                            Direction = System.Data.ParameterDirection.Input
                        });
                    }
                }

                // An element with none of the mapped attributes is skipped without error.
                if (importFields.Count == 0)
                {
                    return; // WARN: Не удалось перебрать ни одного поля из сущности
                }

                // The column list and the placeholder list are both built from importFields in the
                // same order, so the nth column pairs with the nth placeholder.
                var fieldsString = string.Join(",", importFields.Select(x => x.PostgresName ?? ""));
                var parametersString = string.Join(",", importFields.Select(x => $":p{x.PostgresName}"));

                insertCmd.CommandText = $"insert into {_tableName} ({fieldsString}) values ({parametersString})";
                insertCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes every row of the table, with no filter.
        /// </summary>
        public void Clear(NpgsqlConnection connection)
        {
            using (var deleteCmd = connection.CreateCommand())
            {
                deleteCmd.CommandType = System.Data.CommandType.Text;
                deleteCmd.CommandText = $"delete from {_tableName}";
                deleteCmd.ExecuteNonQuery();
            }
        }
    }
}
