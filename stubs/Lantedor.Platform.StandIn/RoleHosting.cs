// Stand-in for the platform's role and agent hosting: loads a role for a role entity, starts one
// agent per role server, keeps the agents' diagnostics, and takes agents and the role down.
// Not the platform's code; only what the plug-in and the example call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lantedor.Directory.Proxy;
using Lantedor.RoleManagement.Services;
using Lantedor.ServiceModel;
using Lantedor.ServiceModel.GSpot;
using Lantedor.ServiceModel.Messaging;
using Lantedor.ServiceModel.Publishing;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities;
using Lantedor.Synergis.Routables.Actions.Diagnostic;
using Lantedor.Threading.Tasks;

namespace Lantedor.RoleManagement
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RoleSupportAttribute : Attribute
    {
        public RoleSupportAttribute(Type supportType) => SupportType = supportType;

        public Type SupportType { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RoleServicePropertyAttribute : Attribute
    {
        public RoleServicePropertyAttribute(string name, LoadingStrategyType loadingStrategy)
        {
            Name = name;
            LoadingStrategy = loadingStrategy;
        }

        public string Name { get; }
        public LoadingStrategyType LoadingStrategy { get; }
        public string ProcessName { get; set; }
        public bool IsSingleInstance { get; set; }
        public bool IsSystemCreationOnly { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RolePropertyAttribute : Attribute
    {
        public RolePropertyAttribute(string roleType, bool isHidden, int nameId, int descriptionId,
            Lantedor.Sentinel.Common.Enumerations.Images.SmallImage smallImage, Lantedor.Sentinel.Common.Enumerations.Images.LargeImage largeImage)
        {
            RoleType = new Guid(roleType);
        }

        public Guid RoleType { get; }
    }
}

namespace Lantedor.Synergis.Routables.Actions.Diagnostic
{
    public enum Result { Success, Warning, Error, Alarm }

    public class DiagnosticLogItem
    {
        public DiagnosticLogItem(Result result, string message, string details)
        {
            Result = result;
            Message = message;
            Details = details;
        }

        public Result Result { get; }
        public string Message { get; }
        public string Details { get; }
        public string Context { get; init; }
    }

    public sealed class DiagnosticResponse
    {
        public List<DiagnosticLogItem> LogItems { get; } = new();
    }
}

namespace Lantedor.Synergis.Routables.Events
{
    using Lantedor.Synergis.Routables.Actions.Diagnostic;

    public sealed class SuccessDiagnosticMessage : DiagnosticLogItem
    {
        public SuccessDiagnosticMessage(string message) : base(Result.Success, message, string.Empty) { }
    }

    public sealed class WarningDiagnosticMessage : DiagnosticLogItem
    {
        public WarningDiagnosticMessage(string message) : base(Result.Warning, message, string.Empty) { }
    }

    public sealed class ErrorDiagnosticMessage : DiagnosticLogItem
    {
        public ErrorDiagnosticMessage(string message, string details) : base(Result.Error, message, details ?? string.Empty) { }
    }
}

namespace Lantedor.RoleManagement.Services
{
    public interface IAgentService
    {
    }

    public interface IRoleAgentService
    {
        Task AddDiagnosticAsync(Guid agentId, string context, Result result, string message, string details);
        Task RemoveDiagnosticAsync(Guid agentId, string context);
        void RemoveAllDiagnostic(Guid agentId);
    }

    public enum AgentProxyState { Offline, Normal }

    public sealed class StateChangedArgs
    {
        public StateChangedArgs(Guid agentId, Guid serverId, AgentProxyState state)
        {
            AgentId = agentId;
            ServerId = serverId;
            State = state;
        }

        public Guid AgentId { get; }
        public Guid ServerId { get; }
        public AgentProxyState State { get; }
    }

    public sealed class AgentInfo
    {
        internal AgentInfo(Guid agentId, Guid serverId, object agentService, DirectoryProxy proxy)
        {
            AgentId = agentId;
            ServerId = serverId;
            AgentService = agentService;
            Proxy = proxy;
        }

        public Guid AgentId { get; }
        public Guid ServerId { get; }
        public object AgentService { get; }
        internal DirectoryProxy Proxy { get; }
        internal bool IsReady { get; set; }
    }

    /// <summary>The role's diagnostics: one item per agent and context.</summary>
    public sealed class HealthComponent
    {
        public ConcurrentDictionary<(Guid AgentId, string Context), DiagnosticLogItem> DiagnosticItems { get; } = new();

        /// <summary>Raised after every change, with the item (null when removed).</summary>
        public event Action<Guid, string, DiagnosticLogItem> DiagnosticChanged;

        internal void Add(Guid agentId, string context, DiagnosticLogItem item)
        {
            DiagnosticItems[(agentId, context)] = item;
            DiagnosticChanged?.Invoke(agentId, context, item);
        }

        internal void Remove(Guid agentId, string context)
        {
            DiagnosticItems.TryRemove((agentId, context), out _);
            DiagnosticChanged?.Invoke(agentId, context, null);
        }
    }

    internal interface IHostedAgent
    {
        void Attach(Guid agentId, Guid roleId, IDatastoreProxy proxy, object role);
        void Initialize();
        void SetReady(bool ready);
    }

    /// <summary>The role as the platform hosts it.</summary>
    public abstract class RoleService : LantedorService, IRoleAgentService
    {
        public IDatastoreProxy SharedProxy { get; private set; }
        public Guid RoleEntityGuid { get; private set; }
        public HealthComponent HealthComponent { get; } = new();
        internal EntityDirectory Directory { get; private set; }

        /// <summary>Host call: loads the role for the role entity of the directory.</summary>
        public void LoadRole(EntityDirectory directory, Guid roleEntityGuid)
        {
            Directory = directory;
            SharedProxy = new DirectoryProxy(directory);
            RoleEntityGuid = roleEntityGuid;
            OnRoleLoaded();
        }

        /// <summary>Host call: unloads the role.</summary>
        public async Task UnloadRoleAsync()
        {
            await OnDisposeAsync();
            Dispose();
            ((DirectoryProxy)SharedProxy).Dispose();
        }

        /// <summary>Host call: asks the role for its diagnostics.</summary>
        public Task<DiagnosticResponse> DiagnoseAsync()
        {
            var completion = new RequestCompletion<DiagnosticResponse>();
            DiagnoseRole(completion);
            return completion.Task;
        }

        public IBORole GetRole() => SharedProxy.EntityManager.GetEntity<IBORole>(RoleEntityGuid);

        protected virtual void OnRoleLoaded()
        {
        }

        protected virtual Task OnDisposeAsync() => Task.CompletedTask;

        protected abstract void DiagnoseRole(IRequestCompletion<DiagnosticResponse> completion);

        public virtual Task AddDiagnosticAsync(Guid agentId, string context, Result result, string message, string details)
        {
            HealthComponent.Add(agentId, context, new DiagnosticLogItem(result, message, details) { Context = context });
            return Task.CompletedTask;
        }

        public virtual Task RemoveDiagnosticAsync(Guid agentId, string context)
        {
            HealthComponent.Remove(agentId, context);
            return Task.CompletedTask;
        }

        public void RemoveAllDiagnostic(Guid agentId)
        {
            foreach (var key in HealthComponent.DiagnosticItems.Keys.Where(x => x.AgentId == agentId).ToList())
            {
                HealthComponent.Remove(key.AgentId, key.Context);
            }
        }
    }

    /// <summary>A role with one agent per role server; the agent id is the server id.</summary>
    public abstract class RoleLoadBalancingAgentService<TRoleAgentService, TRoleAgentServiceInterface> : RoleService
    {
        private readonly ConcurrentDictionary<Guid, AgentInfo> m_agents = new();
        private readonly string m_domainName;
        private readonly string m_friendlyName;

        protected RoleLoadBalancingAgentService(string processName, string domainName, string friendlyName, bool mainAgentRoleSupport, bool generateReadyDiagnostic)
        {
            m_domainName = domainName;
            m_friendlyName = friendlyName;
        }

        public IEnumerable<AgentInfo> Agents => m_agents.Values;

        public AgentInfo GetAgent(Guid agentId) => m_agents.TryGetValue(agentId, out var agent) ? agent : null;

        public bool AreAgentReady() => m_agents.Values.All(x => x.IsReady);

        protected virtual void OnAgentStateChanged(StateChangedArgs args)
        {
        }

        protected override void OnRoleLoaded()
        {
            foreach (Guid serverId in GetRole().RoleServers.Keys.ToList())
            {
                StartAgent(serverId);
            }
        }

        private void StartAgent(Guid serverId)
        {
            var service = Activator.CreateInstance(typeof(TRoleAgentService));
            var hosted = (IHostedAgent)service;
            var agentService = (LantedorService)service;
            var proxy = new DirectoryProxy(Directory);
            agentService.ServiceDomain = new ServiceDomain(serverId, m_domainName, LoadingStrategyType.InProcess);
            ServicePortal.RegisterService(GSpotProtocol.CreateUri(serverId, m_domainName) + "/" + m_friendlyName, agentService);
            hosted.Attach(serverId, RoleEntityGuid, proxy, this);
            var agent = new AgentInfo(serverId, serverId, service, proxy);
            m_agents[serverId] = agent;
            hosted.Initialize();
            hosted.SetReady(true);
            agent.IsReady = true;
            OnAgentStateChanged(new StateChangedArgs(serverId, serverId, AgentProxyState.Normal));
        }

        /// <summary>Host call: the agent is no longer ready; a lost agent is not told.</summary>
        public void TakeAgentDown(Guid agentId, bool agentLost = false)
        {
            var agent = GetAgent(agentId);
            agent.IsReady = false;
            if (!agentLost)
            {
                ((IHostedAgent)agent.AgentService).SetReady(false);
            }

            OnAgentStateChanged(new StateChangedArgs(agentId, agent.ServerId, AgentProxyState.Offline));
        }

        protected override Task OnDisposeAsync()
        {
            foreach (var agent in m_agents.Values)
            {
                ((LantedorService)agent.AgentService).Dispose();
                ServicePortal.Unregister(((LantedorService)agent.AgentService).ServiceUri);
                agent.Proxy.Dispose();
            }

            m_agents.Clear();
            return Task.CompletedTask;
        }
    }

    /// <summary>The agent on one server, as the platform hosts it.</summary>
    public abstract class AgentService<TRoleService> : LantedorService, IAgentService, IHostedAgent where TRoleService : class
    {
        protected Guid m_agentId;
        protected Guid m_roleId;

        public TRoleService RoleProxy { get; private set; }
        public IDatastoreProxy MainProxy { get; private set; }

        protected virtual void OnInitialize()
        {
        }

        protected virtual void OnAgentReady(bool ready)
        {
        }

        void IHostedAgent.Attach(Guid agentId, Guid roleId, IDatastoreProxy proxy, object role)
        {
            m_agentId = agentId;
            m_roleId = roleId;
            MainProxy = proxy;
            RoleProxy = role as TRoleService;
        }

        void IHostedAgent.Initialize() => OnInitialize();

        void IHostedAgent.SetReady(bool ready) => OnAgentReady(ready);
    }
}
