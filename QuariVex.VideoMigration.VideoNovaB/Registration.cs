/*
 * Autofac module that registers VideoNovaBAdapter as one shared instance under all its implemented
 * interfaces.
 */
using Autofac;

namespace QuariVex.VideoMigration.VideoNovaB
{
    public class Registration : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<VideoNovaBAdapter>().AsImplementedInterfaces().SingleInstance();
        }
    }
}
