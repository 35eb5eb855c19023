/*
 * Checks OracleDbEntity.Field.GetParameterValue, which turns exported attribute text into the
 * value bound for a field of the given OracleDbType. Text that does not parse as that type must
 * raise VersionConverterException.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using QuariVex.DatabaseProviders.Oracle;
using VersionConverter.Common;
using Xunit;

namespace QuariVex.Tests.Oracle
{
    /// <summary>The Oracle entity's default conversion of attribute text into parameter values.</summary>
    public class OracleDbEntityTests
    {
        [Fact]
        public void ConvertsTextByTheFieldsType()
        {
            // Empty text: kept for Varchar2, null for the others.
            Assert.Equal("", Convert(OracleDbType.Varchar2, ""));
            Assert.Equal(DBNull.Value, Convert(OracleDbType.Int32, ""));
            Assert.Equal(DBNull.Value, Convert(OracleDbType.Date, ""));
            Assert.Equal(DBNull.Value, Convert(OracleDbType.Single, ""));

            // Assert.Equal on objects also compares the runtime type. So Int32 must yield an int,
            // Date a DateTime parsed from ISO text, and Single a float; 42L would fail here.
            Assert.Equal(42, Convert(OracleDbType.Int32, "42"));
            Assert.Equal(new DateTime(2025, 5, 9, 8, 30, 0), Convert(OracleDbType.Date, "2025-05-09T08:30:00"));
            // "1.5" has to parse with a dot as the decimal separator.
            Assert.Equal(1.5f, Convert(OracleDbType.Single, "1.5"));
            Assert.Equal("Охрана", Convert(OracleDbType.Varchar2, "Охрана"));
        }

        [Theory]
        [InlineData(OracleDbType.Int32, "true")]
        [InlineData(OracleDbType.Int32, "12a")]
        [InlineData(OracleDbType.Int32, "99999999999")]
        [InlineData(OracleDbType.Single, "1,5x")]
        [InlineData(OracleDbType.Date, "2025-02-31")]
        public void RefusesTextThatIsNotOfTheFieldsType(OracleDbType type, string text)
        {
            // Booleans come as 0/1: "true" is no number either.
            Assert.Throws<VersionConverterException>(() => Convert(type, text));
        }

        /// <summary>
        /// A fresh field of the given type is made for each conversion.
        /// </summary>
        private static object Convert(OracleDbType type, string text) =>
            new OracleDbEntity.Field("field", type).GetParameterValue(text);
    }
}
