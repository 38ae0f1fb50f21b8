using Lantedor.RoleManagement.Services;
using System;
using System.Threading.Tasks;

namespace Lantedor.Sdk.Rest.RolePlugin
{
    /// <summary>
    /// The interface for a role agent plugin service
    /// </summary>
    public interface IRestRoleAgentPluginService : IAgentService, IDisposable
    {
        /// <summary>
        /// Gives the web address at which the plugin's REST endpoint can be reached.
        /// </summary>
        Task<string> GetRestUrl();
        Task<string> GetApplicationPath();
        Task<Guid> GetProxyId();
    }
}
