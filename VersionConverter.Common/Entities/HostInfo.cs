/*
 * The name and socket id of a host, as the provider returns them.
 */
namespace VersionConverter.Common.Entities
{
    public class HostInfo
    {
        public int SocketId { get; set; }

        public string Name { get; set; }
    }
}
