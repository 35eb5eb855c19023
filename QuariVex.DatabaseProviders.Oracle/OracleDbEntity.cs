/*
 * Copies records from an XML stream into one Oracle table, one parameterized INSERT per element
 * whose name matches the entity name. Each Field links an XML attribute to a column and an
 * OracleDbType, and turns the attribute text into a typed parameter value. Only attributes present
 * on an element become columns in its statement. Clear empties the table with an unfiltered
 * DELETE.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Oracle.ManagedDataAccess.Client;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle
{
    public class OracleDbEntity
    {
        private readonly string _entityName;
        private readonly string _tableName;
        private readonly Dictionary<string, Field> _fieldMap;

        public OracleDbEntity(string entityName, string tableName, params Field[] fields)
            : this(entityName, tableName, (IEnumerable<Field>)fields)
        {
        }

        public OracleDbEntity(string entityName, string tableName, IEnumerable<Field> fields)
        {
            _entityName = entityName;
            _tableName = tableName;
            // Keys are attribute names; ToDictionary throws if two fields share a DescriptionName.
            _fieldMap = fields.ToDictionary(x => x.DescriptionName);
        }

        public void Insert(OracleConnection connection, XmlReader reader)
        {
            // If no descendant with the entity name exists, nothing is inserted.
            if (!reader.ReadToDescendant(_entityName))
            {
                return;
            }

            do
            {
                // Loads the current element and its children as a standalone XElement, so each
                // record is inserted on its own.
                var xDescription = XElement.Load(reader.ReadSubtree());
                Insert(connection, xDescription);
            }
            while (!reader.EOF && reader.ReadToNextSibling(_entityName));
        }

        public void Insert(OracleConnection connection, XElement description)
        {
            var fields = new List<Field>();

            using (var command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.BindByName = true;

                foreach (var field in _fieldMap.Values)
                {
                    var attribute = description.Attribute(field.DescriptionName);
                    // A missing attribute leaves its column out of the INSERT, so the database
                    // default applies. Attributes without a matching Field are ignored.
                    if (attribute != null)
                    {
                        fields.Add(field);
                        // With BindByName on, the parameter "pNAME" binds to the placeholder
                        // ":pNAME" built below, whatever the order of the parameters.
                        command.Parameters.Add("p"+field.OracleName, field.DbType, field.GetParameterValue(attribute.Value), ParameterDirection.Input);
                    }
                }

                // An element with no recognised attributes produces no statement.
                if (fields.Count == 0)
                {
                    return;
                }

                var fieldsSql = String.Join(",", fields.Select(x => x.OracleName ?? ""));
                var valuesSql = String.Join(",", fields.Select(x => ":p" + x.OracleName));

                // Column and placeholder lists come from the same list, so they line up. Example:
                // table HOSTS with fields ID and NAME gives "INSERT INTO HOSTS (ID,NAME) VALUES
                // (:pID,:pNAME)".
                command.CommandText = "INSERT INTO " + _tableName + " (" + fieldsSql + ") VALUES (" + valuesSql + ")";
                command.ExecuteNonQuery();

                foreach (OracleParameter param in command.Parameters)
                {
                    // Blob parameters have their value set to null before each parameter is
                    // disposed.
                    if (param.OracleDbType.Equals(OracleDbType.Blob))
                    {
                        param.Value = null;
                    }

                    param.Dispose();
                }
            }
        }

        public void Clear(OracleConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;

                command.CommandText = "DELETE FROM " + _tableName;

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Describes one column: the XML attribute it reads, the target column, its Oracle type and
        /// the conversion from attribute text.
        /// </summary>
        public class Field
        {
            private readonly Func<string, object> _parameterConverter;

            public Field(string descriptionName, string oracleName, OracleDbType dbType, Func<string, object> parameterConverter)
            {
                DescriptionName = descriptionName;
                OracleName = oracleName;
                DbType = dbType;
                // A null converter falls back to the type-based default conversion.
                _parameterConverter = parameterConverter ?? DefaultConverter;
            }

            public Field(string descriptionName, string oracleName, OracleDbType dbType)
            {
                DescriptionName = descriptionName;
                OracleName = oracleName;
                DbType = dbType;
                _parameterConverter = DefaultConverter;
            }

            /// <summary>
            /// Uses one name for both the attribute and the column.
            /// </summary>
            public Field(string name, OracleDbType dbType) : this(name, name, dbType) { }
            public Field(string name, OracleDbType dbType, Func<string, object> parameterConverter) : this(name, name, dbType, parameterConverter) { }

            public string DescriptionName { get; }
            public string OracleName { get; }
            public OracleDbType DbType { get; }

            private object DefaultConverter(string value)
            {
                // For every type except Varchar2, an empty or missing value becomes DBNull. A
                // Varchar2 value keeps the empty string.
                if (!DbType.Equals(OracleDbType.Varchar2) && string.IsNullOrEmpty(value))
                {
                    return DBNull.Value;
                }

                switch (DbType)
                {
                    case OracleDbType.Int32:
                        {
                            // Int32 and Date parse with the current culture, and a failed parse
                            // throws VersionConverterException(-1).
                            if (!int.TryParse(value, out var result))
                            {
                                throw new VersionConverterException(-1);
                            }
                            return result;
                        }
                    case OracleDbType.Date:
                        {
                            if (!DateTime.TryParse(value, out var result))
                            {
                                throw new VersionConverterException(-1);
                            }

                            return result;
                        }
                    case OracleDbType.Single:
                        {
                            // Single parses with the invariant culture, so "1.5" reads as one and
                            // a half in any locale.
                            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
                            {
                                throw new VersionConverterException(-1);
                            }
                            return result;
                        }
                    default:
                        {
                            // Other types pass the attribute text through unchanged.
                            return value;
                        }
                }
            }

            public object GetParameterValue(string value)
            {
                return _parameterConverter(value);
            }
        }
    }
}
