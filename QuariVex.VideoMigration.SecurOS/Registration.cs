/*
 * Registers SecurOSAdapter with Autofac as one shared instance under every interface it
 * implements.
 */
using Autofac;

namespace QuariVex.VideoMigration.SecurOS
{
    public class Registration : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<SecurOSAdapter>().AsImplementedInterfaces().SingleInstance();
        }
    }
}
