/*
 * Autofac module that registers the video migration adapter once, shared, under every interface it
 * implements.
 */
using Autofac;
using VersionConverter.Common;

namespace QuariVex.VideoMigration.Video
{
    public class Registration : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<VideoMigrationAdapter>().AsImplementedInterfaces().SingleInstance();
        }
    }
}
