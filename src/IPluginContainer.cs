using System;
using System.Threading.Tasks;

namespace Lantedor.Sdk.Rest.RolePlugin
{
    /// <summary>
    /// This is the container to host the Lantedor.Sdk.Rest.RolePlugin.exe
    /// </summary>
    public interface IPluginContainer
    {
        /// <summary>
        /// Start the plugin container
        /// </summary>
        Task StartAsync(string parentUri, Guid roleInstanceId, Guid roleSubType, Guid serverId, string restUrl, string token, string certThumbprint);
    }
}
