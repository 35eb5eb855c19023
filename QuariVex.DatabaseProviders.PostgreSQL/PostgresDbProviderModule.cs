using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Features.AttributeFilters;
using VersionConverter.Common;
using QuariVex.DatabaseProviders.PostgreSQL.UI.DbConnectionParameters;

namespace QuariVex.DatabaseProviders.PostgreSQL
{
    /// <summary>
    /// Registers the PostgreSQL provider, its settings screen and import operations in the Autofac
    /// container, all as single instances.
    /// </summary>
    public class PostgresDbProviderModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ParametersViewModel>().AsImplementedInterfaces().AsSelf().SingleInstance();
            // The view is keyed by the view model's full type name, so the view is found from the
            // view model type.
#if WINDOWS_WPF
            builder.RegisterType<ParametersView>().Named<IView>(typeof(ParametersViewModel).FullName).SingleInstance();
#endif

            builder.RegisterType<PostgresDbProvider>().AsImplementedInterfaces().AsSelf().WithAttributeFiltering()
                .SingleInstance();

            builder.RegisterType<ImportOperationsDescriptor>().AsSelf().SingleInstance();

            // Every concrete IImportPart in this assembly is registered with metadata DbProvider =
            // Postgres, so new parts are picked up without editing this module and can be told
            // apart from other providers' parts.
            foreach (var type in Assembly.GetExecutingAssembly().GetTypes()
                .Where(x => x.IsClass && !x.IsAbstract && x.GetInterfaces().Any(y => y == typeof(IImportPart))))
                builder.RegisterType(type).AsImplementedInterfaces().AsSelf().WithMetadata("DbProvider", "Postgres")
                    .SingleInstance();

            base.Load(builder);
        }
    }
}
