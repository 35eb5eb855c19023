/*
 * Registers the adapter with Autofac as one shared instance under its interfaces, so prepared
 * state persists between calls.
 */
using Autofac;

namespace QuariVex.VideoMigration.Intellect
{
    public class Registration : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<IntellectAdapter>().AsImplementedInterfaces().SingleInstance();
        }
    }
}
