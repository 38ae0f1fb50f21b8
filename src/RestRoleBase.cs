/*
 * Runs the REST role: it holds an in-memory slot table that agents reserve and free, publishes
 * each ready agent's server, application path and REST URL into the role's XML config, and prunes
 * URL entries for servers no longer assigned to the role. The role's running state is recomputed
 * from agent readiness and diagnostics after every agent state change and every diagnostic add or
 * remove. OnRoleLoaded hooks entity invalidation, which OnDisposeAsync unhooks, and role config
 * changes then re-run the pruning. Writes to entities go through the entity manager's update work
 * items. RestRolePluginSupport builds the configuration pages: an HTML property page and a role
 * server database page.
 */
using Lantedor.Directory.Proxy.Helpers;
using Lantedor.RoleManagement.Services;
using Lantedor.Synergis.Common.Enumerations;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.EventArgs;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Workflows;
using Lantedor.Synergis.Routables.Actions.Diagnostic;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities;
using Lantedor.Sdk.Rest.RolePlugin.Configuration;
using Lantedor.Sdk.Rest.Client.Role;
using Lantedor.RoleManagement.Utilities.Controls;

namespace Lantedor.Sdk.Rest.RolePlugin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Lantedor.Sentinel.Common.Interfaces.Role;
    using Lantedor.Threading.Tasks;

    /// <summary>
    /// Base class for the role.
    /// </summary>
    /// <typeparam name="T">Type of RestRoleBase.</typeparam>
    public class RestRoleBase<T> : RoleLoadBalancingAgentService<T, IRestRoleAgentPluginService>, IRestRolePluginService
        where T : RestRoleAgentPlugin
    {
        /// <summary>
        /// Maps a group id to its slots, each slot id mapped to the agent holding it; every access
        /// happens under a lock on this dictionary.
        /// </summary>
        private Dictionary<string, Dictionary<string, Guid>> _globalCounter = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="RestRoleBase{T}"/> class.
        /// </summary>
        /// <param name="processName">The process name.</param>
        /// <param name="domainName">Name of the domain.</param>
        /// <param name="friendlyName">Name of the friendly.</param>
        /// <param name="mainAgentRoleSupport">if set to <c>true</c> if we want to have a main agent to load and unload the whole role.</param>
        /// <param name="generateReadyDiagnostic">if set to <c>true</c> [generate ready diagnostic].</param>
        public RestRoleBase(string processName, string domainName, string friendlyName, bool mainAgentRoleSupport, bool generateReadyDiagnostic)
            : base(processName, domainName, friendlyName, mainAgentRoleSupport, generateReadyDiagnostic)
        {
        }

        /// <inheritdoc cref="RoleLoadBalancingAgentService{TRoleAgentService, TRoleAgentServiceInterface}.OnDisposeAsync"/>
        protected override Task OnDisposeAsync()
        {
            // We remove the hook to the entity updates.
            if (this.SharedProxy != null)
            {
                this.SharedProxy.EntityManager.EntityInvalidated -= this.OnProxyEntityInvalidated;
            }

            return base.OnDisposeAsync();
        }

        /// <inheritdoc cref="IRestRolePluginService.GetSlotCount" />
        public Task<int> GetSlotCount(string groupId)
        {
            lock (_globalCounter)
            {
                // An unknown group reports 0 without creating an entry.
                if (!_globalCounter.ContainsKey(groupId))
                {
                    return Task.FromResult(0);
                }

                return Task.FromResult(_globalCounter[groupId].Count);
            }
        }

        /// <inheritdoc cref="IRestRolePluginService.ReserveSlot" />
        public Task<bool> ReserveSlot(Guid agentId, string groupId, string slotId, int maxAllowed)
        {
            lock (_globalCounter)
            {
                // The group is created even when the reservation then fails.
                if (!_globalCounter.ContainsKey(groupId))
                {
                    _globalCounter.Add(groupId, new Dictionary<string, Guid>());
                }

                // A maxAllowed of zero or less means no limit. The count includes the slot being
                // reserved, so with max 2 and slots {a,b} held, reserving a again returns false.
                if (maxAllowed <= 0 || _globalCounter[groupId].Count < maxAllowed)
                {
                    if (!_globalCounter[groupId].ContainsKey(slotId))
                    {
                        _globalCounter[groupId].Add(slotId, agentId);
                    }
                    else
                    {
                        // An existing slot moves to the new agent without changing the count.
                        _globalCounter[groupId][slotId] = agentId;
                    }

                    return Task.FromResult(true);
                }
                else
                {
                    return Task.FromResult(false);
                }
            }
        }

        /// <inheritdoc cref="IRestRolePluginService.FreeAllSlot" />
        public Task FreeAllSlot(Guid agentId)
        {
            lock (_globalCounter)
            {
                foreach (var items in _globalCounter)
                {
                    // ToList copies the keys first, because removing from a Dictionary while
                    // enumerating it throws; groups left empty stay in the table.
                    foreach (var item in items.Value.Where(x => x.Value == agentId).Select(x => x.Key).ToList())
                    {
                        items.Value.Remove(item);
                    }
                }

                return Task.CompletedTask;
            }
        }

        /// <inheritdoc cref="IRestRolePluginService.FreeSlot" />
        public Task FreeSlot(Guid agentId, string groupId, string slotId)
        {
            lock (_globalCounter)
            {
                // A missing group is created empty, so the removal below is then a no-op.
                if (!_globalCounter.ContainsKey(groupId))
                {
                    _globalCounter.Add(groupId, new Dictionary<string, Guid>());
                }

                // Removes the slot whichever agent holds it; agentId is not checked.
                _globalCounter[groupId].Remove(slotId);
                return Task.CompletedTask;
            }
        }

        /// <inheritdoc cref="IRestRolePluginService.GetRoleAgentApplicationAsync" />
        public Task<Dictionary<Guid, Guid>> GetRoleAgentApplicationAsync()
        {
            return Task.FromResult(this.GetRoleAgentApplication());
        }

        /// <summary>
        /// Maps each agent's proxy id to its agent id, skipping agents whose service is not a REST
        /// agent service; GetResultOrRethrow blocks per agent, and Add throws if two agents report
        /// the same proxy id.
        /// </summary>
        public Dictionary<Guid, Guid> GetRoleAgentApplication()
        {
            Dictionary<Guid, Guid> res = new Dictionary<Guid, Guid>();
            foreach (var agent in this.Agents)
            {
                if (agent.AgentService is IRestRoleAgentPluginService service)
                {
                    res.Add(service.GetProxyId().GetResultOrRethrow(), agent.AgentId);
                }
            }

            return res;
        }

        /// <inheritdoc cref="RoleService.OnRoleLoaded"/>
        protected override void OnRoleLoaded()
        {
            // Runs once the role is loaded; base.OnRoleLoaded is called last, after the hook and
            // the first config pass.
            this.ServiceLogger.TraceDebug("Loading the " + nameof(RestRolePlugin) + "...");
            // We register the delegate that will handle the updates of the entity.
            this.SharedProxy.EntityManager.EntityInvalidated += this.OnProxyEntityInvalidated;

            // Queued, not awaited, so owned driver entities show start pending as soon as the work
            // item runs.
            this.SetOwnedEntitiesRunningState(RunningState.StartPending);
            // Drops URL entries for servers that left the role while it was not loaded.
            this.UpdateRoleConfig();

            base.OnRoleLoaded();
        }

        /// <inheritdoc cref="RoleLoadBalancingAgentService{TRoleAgentService,TRoleAgentServiceInterface}.OnAgentStateChanged"/>
        protected override void OnAgentStateChanged(StateChangedArgs args)
        {
            // A ready agent has its URL published; any other state releases every slot it held.
            if (args.State == AgentProxyState.Normal)
            {
                var agent = (IRestRoleAgentPluginService)this.GetAgent(args.AgentId).AgentService;

                var role = this.SharedProxy.EntityManager.GetEntity<IBORole>(this.RoleEntityGuid);
                var roleConfig = RestRoleConfig.Load(role.SpecificXml);
                // One entry per server: an existing entry is removed and replaced with the agent's
                // current paths.
                RestRoleConfig.AgentUrl url = roleConfig.Urls.FirstOrDefault(x => x.ServerId == args.ServerId);
                if (url != null)
                {
                    roleConfig.Urls.Remove(url);
                }

                url = new RestRoleConfig.AgentUrl(
                    args.ServerId,
                    agent.GetApplicationPath().GetResultOrRethrow(),
                    agent.GetRestUrl().GetResultOrRethrow());
                roleConfig.Urls.Add(url);

                // Waits for the write so the config is stored before the role status is recomputed
                // below.
                this.SharedProxy.EntityManager.QueueAndWaitUpdateWorkItem(() =>
                {
                    role.SpecificXml = roleConfig.ToString();
                    this.SharedProxy.EntityManager.SafeUpdateDS();
                });
            }
            else
            {
                // FreeAllSlot finishes synchronously under its lock, so the returned task is
                // already complete.
                this.FreeAllSlot(args.AgentId);
            }

            this.CheckRoleStatus();
        }

        private void SetOwnedEntitiesRunningState(RunningState state)
        {
            this.SharedProxy.EntityManager.QueueUpdateWorkItem(() =>
            {
                // Collects the role's owned IP driver entities on the update thread.
                var entities = this.SharedProxy.EntityManager.GetEntity<IBORole>(this.RoleEntityGuid).GetOwnershipEntities(EntityType.IPDriver, false, true);
                // Prefetching before the loop loads the entities together instead of one by one.
                PrefetchHelper.PrefetchEntitiesStandard(this.SharedProxy, entities);
                foreach (Guid entity in entities)
                {
                    this.SharedProxy.EntityManager.GetEntity<IBOEntity>(entity).SetRunningState(DateTime.UtcNow, state);
                }

                // A single store update covers every running state set in the loop.
                this.SharedProxy.EntityManager.SafeUpdateDS();
            });
        }

        private void UpdateRoleConfig()
        {
            bool toBeUpdated = false;

            var role = this.SharedProxy.EntityManager.GetEntity<IBORole>(this.RoleEntityGuid);
            var roleServers = role.RoleServers;

            var roleConfig = RestRoleConfig.Load(role.SpecificXml);

            // Entries are removed from a copy so the original list can be enumerated safely.
            // Example: URLs for servers A, B and C with role servers {A, C} leaves A and C and
            // marks the config for update.
            var newlist = new List<RestRoleConfig.AgentUrl>(roleConfig.Urls);
            foreach (var entry in roleConfig.Urls)
            {
                if (!roleServers.ContainsKey(entry.ServerId))
                {
                    toBeUpdated = true;
                    newlist.RemoveAll(x => x.ServerId == entry.ServerId);
                }
            }

            // Nothing is written when every entry still belongs to a role server.
            if (toBeUpdated)
            {
                roleConfig.Urls = newlist;

                // Queued without waiting, unlike the write in OnAgentStateChanged.
                this.SharedProxy.EntityManager.QueueUpdateWorkItem(() =>
                {
                    role.SpecificXml = roleConfig.ToString();
                    this.SharedProxy.EntityManager.SafeUpdateDS();
                });
            }
        }

        /// <inheritdoc cref="RoleService.AddDiagnosticAsync"/>
        public override async Task AddDiagnosticAsync(Guid agentId, string context, Result result, string message, string details)
        {
            await base.AddDiagnosticAsync(agentId, context, result, message, details);
            this.CheckRoleStatus();
        }

        /// <inheritdoc cref="RoleService.RemoveDiagnosticAsync"/>
        public override async Task RemoveDiagnosticAsync(Guid agentId, string context)
        {
            await base.RemoveDiagnosticAsync(agentId, context);
            this.CheckRoleStatus();
        }

        /// <inheritdoc cref="RoleService.DiagnoseRole"/>
        protected override void DiagnoseRole(IRequestCompletion<DiagnosticResponse> completion)
        {
            // The response carries every diagnostic item the health component holds.
            DiagnosticResponse response = new DiagnosticResponse();
            response.LogItems.AddRange(this.HealthComponent.DiagnosticItems.Values);
            completion.SetResponse(response);
        }

        private void CheckRoleStatus()
        {
            var role = this.GetRole();

            // Starts from agent readiness; one diagnostic whose result is not Success turns
            // Running into Error, and Error from unready agents stays Error.
            var runningState = this.AreAgentReady() ? RunningState.Running : RunningState.Error;
            foreach (var diagItem in this.HealthComponent.DiagnosticItems.Values)
            {
                if (diagItem.Result != Result.Success)
                {
                    // Set the role in error if any of the plugin has error.
                    runningState = RunningState.Error;
                    break;
                }
            }

            this.SetRoleRunningState(role, runningState);
        }

        /// <summary>
        /// Sets the role runningState, error message and error state flag.
        /// </summary>
        /// <param name="role"> The role IBOEntity.</param>
        /// <param name="runningState"> running state value.</param>
        private void SetRoleRunningState(IBORole role, RunningState runningState)
        {
            // With an empty message the error flag is cleared when the state changes.
            this.SetRoleRunningState(role, runningState, string.Empty);
        }

        /// <summary>
        /// Sets the role runningState, error message and error state flag.
        /// </summary>
        /// <param name="role"> The role IBOEntity.</param>
        /// <param name="runningState"> running state value.</param>
        /// <param name="errorMessage">error message string.</param>
        private void SetRoleRunningState(IBORole role, RunningState runningState, string errorMessage)
        {
            // Nothing is written, error information included, when the state is already the
            // requested one.
            if (role.RunningState != runningState)
            {
                VoidDelegate update = () =>
                    {
                        // Set running state
                        role.SetRunningState(DateTime.UtcNow, runningState);

                        // Set error status and error message
                        var isError = !string.IsNullOrEmpty(errorMessage);
                        // The error flag is true only for a non-empty message.
                        role.SetErrorInformation(isError, 0, errorMessage);

                        // Update DS.
                        this.SharedProxy.EntityManager.SafeUpdateDS();
                    };

                if (this.SharedProxy.EntityManager.IsProxyThread())
                {
                    // We are already executing in the role thread.
                    update();
                }
                else
                {
                    // Blocks the caller until the proxy thread has applied the update.
                    this.SharedProxy.EntityManager.QueueAndWaitUpdateWorkItem(update);
                }
            }
        }

        /// <summary>
        /// Event triggered when an entity is invalidated.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Entity updates.</param>
        private void OnProxyEntityInvalidated(object sender, EntityInvalidatedEventArgs e)
        {
            // Only updates to this role's own entity with specific properties changed trigger the
            // pruning; several such updates in one event run it several times.
            foreach (var entityUpdate in e.Updates)
            {
                if (entityUpdate.EntityGuid == this.RoleEntityGuid)
                {
                    if (entityUpdate.IsFlagSet(ValidFlags.SpecificProperties))
                    {
                        this.UpdateRoleConfig();
                    }
                }
            }
        }

        /// <summary>
        /// Plugin state entry class.
        /// </summary>
        public class PluginStateEntry
        {
            /// <summary>
            /// Current context of the plugin.
            /// </summary>
            public string Context { get; set; }

            /// <summary>
            /// Details of the current context.
            /// </summary>
            public string Details { get; set; }

            /// <summary>
            /// Exception related to a problem with the plugin.
            /// </summary>
            public Exception Exception { get; set; }

            /// <summary>
            /// Plugin has a warning.
            /// </summary>
            public bool IsWarning { get; set; }

            /// <summary>
            /// Message relative to the current state.
            /// </summary>
            public string Message { get; set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="PluginStateEntry"/> class.
            /// </summary>
            /// <param name="context">The context.</param>
            /// <param name="message">the message.</param>
            /// <exception cref="ArgumentException">A context must be defined - context.</exception>
            public PluginStateEntry(string context, string message)
            {
                // Null or empty contexts are rejected; a whitespace-only context is accepted.
                if (context == null || context.Equals(string.Empty))
                {
                    throw new ArgumentException("A context must be defined", nameof(context));
                }

                this.Context = context;
                this.Message = message;
                this.Details = string.Empty;
            }
        }
    }
    /// <summary>
    /// Supplies the configuration UI for the role: the creation wizard and the extra configuration
    /// pages.
    /// </summary>
    public class RestRolePluginSupport : BaseRoleConfigurationSupport
    {
        public override IRoleSpecificCreationPage CreateSpecificCreationPage(
            Lantedor.Epsilon.Common.Interfaces.Workspace.IWorkspace workspace, Guid guidEntity)
        {
            return new CreationWizardPage(guidEntity);
        }

        public override List<global::Platform.Interfaces.UI.Pages.IEntityConfigurationPage> CreateAdditionalConfigurationPages(
            Lantedor.Epsilon.Common.Interfaces.Workspace.IWorkspace workspace, Guid guidEntity)
        {
            IBORole role = workspace.Proxy.EntityManager.GetEntity<IBORole>(guidEntity);
            // No pages are returned when the role entity cannot be found.
            if (role == null)
            {
                return null;
            }

            var pages = new List<global::Platform.Interfaces.UI.Pages.IEntityConfigurationPage>
            {
                // The HTML property page comes first, followed by the database page.
                CreateHtmlConfigurationPage(workspace, guidEntity)
            };
            var databasePage = new RoleServerDatabasePage(null);
            // Shows the local configuration database settings for the role's servers.
            databasePage.Initialize(workspace, role, DatabaseTypes.ConfigurationLocal);
            pages.Add(databasePage);
            return pages;
        }

        /// <summary>
        /// Virtual so a derived support class can supply its own HTML page.
        /// </summary>
        public virtual global::Platform.Interfaces.UI.Pages.IEntityConfigurationPage CreateHtmlConfigurationPage(Lantedor.Epsilon.Common.Interfaces.Workspace.IWorkspace workspace, Guid guidEntity)
        {
            IBORole role = workspace.Proxy.EntityManager.GetEntity<IBORole>(guidEntity);
            if (role == null)
            {
                return null;
            }

            var config = new RestRolePropertyPage();
            // Blocks until the asynchronous initialization completes before the page is returned.
            config.InitializeAsync(workspace, role).GetAwaiter().GetResult();
            return config;
        }
    }
}
