/*
 * Checks the connection-parameter view models of both database providers as resolved from the
 * program's own Autofac container. Fields are set to bad values, ValidateAll fills per-property
 * errors that GetErrors reads back, and mending the fields must clear them again. Each test builds
 * and disposes its own container, so no resolved instance is shared between tests.
 */
using System.Linq;
using Autofac;
using VersionConverter.Common;
using Xunit;
using OracleModel = QuariVex.DatabaseProviders.Oracle.UI.DbConnectionParameters.ParametersViewModel;
using PostgresModel = QuariVex.DatabaseProviders.PostgreSQL.UI.DbConnectionParameters.ParametersViewModel;

namespace QuariVex.Tests.Common
{
    public class ConnectionViewModelTests
    {
        private static IContainer Build() => Program.BuildContainer();

        /// <summary>
        /// GetErrors returns a non-generic sequence, so Cast&lt;string&gt; turns it into strings;
        /// an empty array means the property has no error.
        /// </summary>
        private static string[] Errors(IDatabaseProviderViewModel model, string property) =>
            model.GetErrors(property).Cast<string>().ToArray();

        [Fact]
        public void PostgresFieldsAreValidatedAndErrorsClearWhenMended()
        {
            using (var container = Build())
            {
                var model = container.Resolve<PostgresModel>();
                model.Host = " ";
                // 70000 is past 65535, the top of the range named in the expected message, so Port
                // must fail.
                model.Port = 70000;
                model.Password = null;
                model.ValidateAll();

                Assert.Equal(new[] { "Необходимо указать адрес или имя сервера базы данных" }, Errors(model, "Host"));
                Assert.Equal(new[] { "Значение должно быть в диапазоне от 1 до 65535" }, Errors(model, "Port"));
                Assert.Equal(new[] { "Необходимо указать пароль" }, Errors(model, "Password"));
                // DatabaseName was not touched, and it must stay free of errors, so validation
                // does not simply flag every field.
                Assert.Empty(Errors(model, "DatabaseName"));

                model.Host = "localhost";
                model.Port = 5432;
                model.Password = "secret";
                // ValidateAll is not called again here, so setting each property alone has to
                // clear its own error before HasErrors turns false.
                Assert.False(model.HasErrors);
                // Assert.Same holds only if the container hands out one PostgresDbProvider
                // instance and the model keeps that same instance.
                Assert.Same(container.Resolve<QuariVex.DatabaseProviders.PostgreSQL.PostgresDbProvider>(), model.Provider);
            }
        }

        [Fact]
        public void OracleFieldsAreValidated()
        {
            using (var container = Build())
            {
                var model = container.Resolve<OracleModel>();
                model.Host = "";
                model.Port = 0;
                model.ServiceName = "";
                model.ValidateAll();

                Assert.NotEmpty(Errors(model, "Host"));
                Assert.NotEmpty(Errors(model, "Port"));
                Assert.NotEmpty(Errors(model, "ServiceName"));
                // Password is never set in this test, yet it must carry an error, so an unset
                // password already fails validation.
                Assert.NotEmpty(Errors(model, "Password"));
                // The container must yield exactly one view model per provider. Sorting the names
                // keeps the check independent of registration order.
                Assert.Equal(new[] { "Oracle", "PostgreSQL" }, container.Resolve<System.Collections.Generic.IEnumerable<IDatabaseProviderViewModel>>().Select(x => x.Name).OrderBy(x => x));
            }
        }
    }
}
