/*
 * Extends the role agent service with an async Guid-to-Guid lookup and slot bookkeeping:
 * reserving, freeing and counting slots identified by group and slot ids for each agent.
 */
using Lantedor.RoleManagement.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lantedor.Sdk.Rest.RolePlugin
{
    /// <summary>
    /// The interface for a role agent plugin service
    /// </summary>
    public interface IRestRolePluginService : IRoleAgentService
    {
        Task<Dictionary<Guid, Guid>> GetRoleAgentApplicationAsync();
        Task<bool> ReserveSlot(Guid agentId, string groupId, string slotId, int maxAllowed);
        Task FreeSlot(Guid agentId, string groupId, string slotId);
        Task FreeAllSlot(Guid agentId);
        Task<int> GetSlotCount(string groupId);
    }
}
