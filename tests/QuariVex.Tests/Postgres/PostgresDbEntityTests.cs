/*
 * Checks that a Real field of the PostgreSQL entity still reads "1.5" as 1.5 while the thread's
 * culture is ru-RU, where the decimal separator is a comma.
 */
using System.Globalization;
using System.Threading;
using NpgsqlTypes;
using QuariVex.DatabaseProviders.PostgreSQL;
using Xunit;

namespace QuariVex.Tests.Postgres
{
    /// <summary>The PostgreSQL entity's default conversion of attribute text into parameter values.</summary>
    public class PostgresDbEntityTests
    {
        [Fact]
        public void RealTextReadsTheSameOnAMachineWithADecimalComma()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                Assert.Equal(1.5f, new PostgresDbEntity.Field("alpha", NpgsqlDbType.Real).GetParameterValue("1.5"));
            }
            finally
            {
                // Puts back the saved culture even when the assertion throws, so later tests on
                // this thread keep their own culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
