// Stand-in for a third-party REST plug-in: it prints what the plug-in container starts it with.
using System;
using System.Threading.Tasks;

namespace RestPluginStandIn
{
    public sealed class StandInRestPlugin
    {
        /// <summary>Raised when the plug-in wants its container restarted.</summary>
        public event EventHandler RequestRestart;

        public Task StartPluginAsync(Guid roleId, Guid serverId, string restUrl, string token, string certificateThumbprint)
        {
            Console.WriteLine($"Stand-in REST plug-in started: role {roleId}, server {serverId}, REST URL {restUrl}, authorization {token}, certificate {certificateThumbprint}");
            return Task.CompletedTask;
        }
    }
}
