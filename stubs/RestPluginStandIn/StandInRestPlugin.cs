// Stand-in for a third-party REST plug-in: it prints what the plug-in container starts it with and
// connects its streamer to the REST web API, as a REST plug-in does.
using System;
using System.Threading.Tasks;
using Lantedor.Sdk.Rest.Client.Connection;

namespace RestPluginStandIn
{
    public sealed class StandInRestPlugin
    {
        /// <summary>Raised when the plug-in wants its container restarted.</summary>
        public event EventHandler RequestRestart;

        public Task StartPluginAsync(Guid roleId, Guid serverId, string restUrl, string token, string certificateThumbprint)
        {
            Console.WriteLine($"Stand-in REST plug-in started: role {roleId}, server {serverId}, REST URL {restUrl}, authorization {token}, certificate {certificateThumbprint}");
            return new RestConnection(restUrl, token).StartStreamerAsync();
        }
    }
}
