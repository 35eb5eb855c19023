using Autofac;
using Autofac.Features.AttributeFilters;
using QuariVex.DatabaseProviders.Oracle.UI.DbConnectionParameters;
using System.Linq;
using System.Reflection;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle
{
    /// <summary>
    /// Autofac module that wires the Oracle provider, its settings screen and every import step
    /// found in this assembly.
    /// </summary>
    public class OracleDbProviderModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder
                .RegisterType<ParametersViewModel>()
                .AsSelf()
                .AsImplementedInterfaces()
                .SingleInstance();

            // The view is keyed by the view model's full type name, so the view for a given view
            // model is resolved by that name.
#if WINDOWS_WPF
            builder
                .RegisterType<ParametersView>()
                .Named<IView>(typeof(ParametersViewModel).FullName)
                .SingleInstance();
#endif

            builder
                .RegisterType<OracleDbProvider>()
                .AsSelf()
                .AsImplementedInterfaces()
                .WithAttributeFiltering()
                .SingleInstance();


            builder
                .RegisterType<ImportOperationsDescriptor>()
                .AsSelf()
                .SingleInstance();


            // Any concrete class in this assembly that implements IImportPart is registered, so
            // new import steps need no entry here.
            var types = Assembly.GetExecutingAssembly().GetTypes();
            foreach (var t in types)
            {
                // Only a direct interface match on IImportPart counts; abstract classes and
                // interfaces are skipped because they cannot be built.
                if (!(t.IsClass && !t.IsAbstract && t.GetInterfaces().Any(y => y == typeof(IImportPart))))
                    continue;

                // The "DbProvider" = "Oracle" metadata lets consumers tell these parts apart from
                // other providers' parts.
                builder
                    .RegisterType(t)
                    .AsSelf()
                    .AsImplementedInterfaces()
                    .WithMetadata("DbProvider", "Oracle")
                    .SingleInstance();

            }

            base.Load(builder);
        }
    }
}
