/*
 * Runs a REST role on one agent server. When the agent becomes ready, it reads the role's
 * configuration and starts a RestService on the server's web ports with the server certificate.
 * Unless the configuration marks the plugin as external, it also launches a PluginContainer
 * service in its own service domain and gives it the REST URL, an access token and the certificate
 * thumbprint. The container and REST side then call the public methods to report diagnostics,
 * streamer connection, license use, slot reservations and database scripts. License grants kept in
 * m_licenseUsage are returned, and this application's child entities are marked not running, when
 * the streamer disconnects or the container is lost. Every diagnostic passes through
 * SetDiagnostic, which adds the agent name and does nothing while RoleProxy is null.
 */
using Lantedor.DatabaseManagement;
using Notifications = Lantedor.Synergis.Routables.Notifications;
using Lantedor.Diagnostics.Logging.Core;
using Lantedor.RoleManagement.Security;
using Lantedor.RoleManagement.Utilities.DatabaseManagement;
using Lantedor.RoleManagement.Utilities.DatabaseManagement.States;
using Lantedor.RoleManagement.Services;
using Lantedor.Sdk.Rest.Client.Role;
using Lantedor.Sdk.Rest.Interface.Enumerations;
using Lantedor.Sdk.Rest.Interface.Helpers;
using Lantedor.Sdk.Rest.Interface.Roles;
using Lantedor.Sdk.Rest.Role;
using Lantedor.Sdk.Rest.Role.Proxy.Entities.Roles.ApiPluginRole;
using Lantedor.Sdk.Rest.RolePlugin.Database;
using Lantedor.Sdk.Rest.RolePlugin.Database.Interfaces;
using Lantedor.Sentinel.Resources;
using Lantedor.ServiceModel;
using Lantedor.ServiceModel.GSpot;
using Lantedor.ServiceModel.Loading;
using Lantedor.ServiceModel.Publishing;
using Lantedor.ServiceModel.ServiceInterfaces;
using Lantedor.Synergis.Common;
using Lantedor.Synergis.Common.Enumerations;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.EventArgs;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Workflows;
using Lantedor.Platform.Interfaces.DatastoreProxy.Workflows.Claims;
using Lantedor.Synergis.Common.Interfaces.Services;
using Lantedor.Synergis.Routables.Actions.Diagnostic;
using Lantedor.Synergis.Routables.Events;
using Lantedor.Synergis.Routables.Notifications;
using Lantedor.Platform.Interfaces.License;
using Lantedor.Platform.Security.Claims;
using Lantedor.Platform.Security.STS.WebServer;
using Lantedor.Reflection;
using Lantedor.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Lantedor.Sdk.Rest.RolePlugin
{
    public class RestRoleAgentPlugin : AgentService<IRestRolePluginService>, IRestRoleAgentPluginService, IRestServiceCallback
    {
        #region variable

        /// <summary>
        /// Milliseconds. Used both as the pause between attempts to create the plugin container
        /// service and as the request timeout set on the container proxy.
        /// </summary>
        private const int CreateRetryTimeout = 15000; //15 seconds

        /// <summary>
        /// Diagnostic context for the plugin container's state. It is kept apart from the "Create"
        /// context so each one can be set or removed on its own.
        /// </summary>
        private const string PluginContainerStatus = "PluginContainerStatus";

        /// <summary>
        /// Namespace handed to RestService when it is initialized. The parameterless constructor
        /// leaves it empty.
        /// </summary>
        protected string _restNamespace;
        protected string m_localToken = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Starts as a random 32-hex-digit name. OnAgentReady replaces it when the role
        /// configuration has a URL entry whose ServerId is this agent.
        /// </summary>
        protected string m_restPath = Guid.NewGuid().ToString("N");

        protected RestService m_rest;
        protected RestRoleDescriptor m_pluginDescriptor;
        protected ServiceHostProxy m_serviceHostProxy;
        protected IPluginContainer m_pluginContainer;
        /// <summary>
        /// The role id is appended to this prefix to form a per-role service domain name. The bare
        /// prefix is used as the container's friendly service name.
        /// </summary>
        protected string m_pluginContainerDomainName = "RestRolePluginContainer_";
        /// <summary>
        /// Holds one element per tag for each license grant made through ModifyLicense. Access is
        /// guarded by locking the list itself, and SetChildrenNotRunning hands every count back to
        /// the license manager.
        /// </summary>
        protected List<LicenseElement> m_licenseUsage = new List<LicenseElement>();

        private PluginDatabaseLayer m_database;
        /// <summary>
        /// Created along with the plugin, so scripts can arrive through SetDatabaseScripts before
        /// any database layer exists. It is passed to the PluginDatabaseLayer constructor.
        /// </summary>
        private PluginDatabaseSupport m_plugin = new PluginDatabaseSupport();
        /// <summary>
        /// The role's database configuration as last read. OnRoleConfigurationUpdated compares
        /// against it to detect a change.
        /// </summary>
        private Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities.IDatabaseConfiguration m_databaseConfiguration;
        private DateTime m_lastTimeDatabaseDiskFullReported = DateTime.MinValue;
        /// <summary>
        /// Stays null until the first ready notification sets it to MainProxy. ProxyId and several
        /// callbacks test for that null.
        /// </summary>
        protected IDatastoreProxy m_datastoreProxy;
        /// <summary>
        /// Created by StartOpenIdServer and disposed both on a restart and in OnDispose.
        /// </summary>
        protected IAuthWebServer m_authWebServer;

        /// <summary>
        /// These three wrappers return already completed tasks built from the matching properties.
        /// </summary>
        public Task<string> GetRestUrl()
        {
            return Task.FromResult(RestUrl);
        }

        public Task<string> GetApplicationPath()
        {
            return Task.FromResult(ApplicationPath);
        }

        public Task<Guid> GetProxyId()
        {
            return Task.FromResult(ProxyId);
        }

        #endregion

        #region Constructor

        public RestRoleAgentPlugin()
        {
            // Empty namespace used when no namespace is supplied.
            _restNamespace = "";
        }

        public RestRoleAgentPlugin(string restNamespace)
        {
            _restNamespace = restNamespace;
        }

        #endregion

        #region Destructor

        /// <summary>
        /// On dispose.
        /// </summary>
        protected override void OnDispose()
        {
            // The layer is stopped and unhooked from both handlers before disposal. This keeps a
            // state change or cleanup event from reaching this object after m_database is cleared.
            if (null != m_database)
            {
                m_database.Stop();
                m_database.DatabaseStateChanged -= OnDatabaseStateChanged;
                m_database.DatabaseCleanup -= OnRoleDatabaseCleanup;
                m_database.Dispose();
                m_database = null;
            }

            //Don't take down the proxy service, only the entity object.
            if (m_datastoreProxy != null)
            {
                // Removing the handler stops the entity manager from calling
                // OnProxyEntityInvalidated on a disposed plugin.
                m_datastoreProxy.EntityManager.EntityInvalidated -= OnProxyEntityInvalidated;
            }

            if (m_authWebServer != null)
            {
                m_authWebServer.Dispose();
                m_authWebServer = null;
            }

            // Base disposal runs last, after the database layer, proxy subscription and OpenId
            // server are released.
            base.OnDispose();
        }

        #endregion

        #region Override

        protected override void OnInitialize()
        {
            base.OnInitialize();
        }

        protected override void OnAgentReady(bool ready)
        {
            // True starts the REST interface and possibly the container. False tears the REST
            // service down and reports the stopped warning.
            if (ready)
            {
                // The null check means the invalidation handler is attached only once, however
                // many times the agent goes ready again.
                if (m_datastoreProxy == null)
                {
                    m_datastoreProxy = MainProxy;
                    m_datastoreProxy.EntityManager.EntityInvalidated += OnProxyEntityInvalidated;
                }

                var server = m_datastoreProxy.EntityManager.GetEntity<IBOServer>(m_agentId);
                try
                {
                    // The Urls list can hold entries for several servers. Only the entry whose
                    // ServerId equals m_agentId supplies the application path.
                    var specificXml = m_datastoreProxy.EntityManager.GetEntity<IBORole>(m_roleId).SpecificXml;
                    RestRoleConfig roleConfig = RestRoleConfig.Load(specificXml);
                    RestRoleConfig.AgentUrl hostName = roleConfig.Urls.FirstOrDefault(x => x.ServerId == m_agentId);
                    // With no matching entry, m_restPath keeps its current value: the random
                    // default or the path from an earlier ready notification.
                    if (hostName != null)
                    {
                        m_restPath = hostName.ApplicationPath;
                    }

                    int securePort = server.SecureWebPort;
                    int port = server.WebPort;
                    // The certificate is given to RestService for the secure port, and its
                    // thumbprint is later passed to the plugin container.
                    X509Certificate2 cert = m_datastoreProxy.WFCertificate.GetCertificate(server.ServerCertificate, false);
                    string Msg = String.Format(TLanguage.GetString(Constants.RESTAPI_CREATE_STOP),
                    server != null ? server.Name : "");
                    // "Create" starts as the stopped warning. OnStreamerConnected(true) later
                    // replaces it with the success message.
                    SetDiagnostic("Create", Result.Warning, Msg, "");

                    m_rest = new RestService();
                    // Wait blocks until the REST interface is set up. A failure comes out as an
                    // exception and reaches the catch below.
                    m_rest.InitializeProxyWrapperAsync(_restNamespace, this, m_datastoreProxy, m_restPath, true, m_roleId, port, securePort, cert, ServiceDomain).Wait();

                    // An external plugin runs outside this agent, so no container is started here.
                    if (roleConfig.ExternalPlugin == false)
                    {
                        // The returned task is not awaited. OnAgentReady returns while the
                        // container is still being created, and that method's own catch handles
                        // its errors.
                        CreatePluginContainerAsync(cert);
                    }
                }
                catch (Exception ex)
                {
                    ServiceLogger.TraceError(ex, "Unable start rest interface");
                    // On a startup failure this agent's slots and diagnostics are cleared, leaving
                    // a single "Create" alarm that carries the exception text.
                    FreeAllSlot();
                    RemoveAllDiagnostic();
                    SetDiagnostic("Create", Result.Alarm, TLanguage.GetString(Constants.AgentServer_ROLE_STOPPED), ex.ToString());
                }
            }
            else
            {
                // Going not ready drops the REST service, frees the agent's slots and sets
                // "Create" back to the stopped warning.
                if (m_rest != null)
                {
                    m_rest.DisposeAsync();
                    m_rest = null;
                }

                FreeAllSlot();
                // MainProxy is read directly, which works even if m_datastoreProxy was never
                // assigned.
                var server = MainProxy.EntityManager.GetEntity<IBOServer>(m_agentId);

                string Msg = String.Format(TLanguage.GetString(Constants.RESTAPI_CREATE_STOP),
                    server != null ? server.Name : "");
                SetDiagnostic("Create", Result.Warning, Msg, "");
            }
        }

        private async Task CreatePluginContainerAsync(X509Certificate2 cert)
        {
            try
            {
                // For example, a role id of 1234…cdef gives "RestRolePluginContainer_1234…-cdef",
                // using the hyphenated default Guid format.
                string domainName = $"{m_pluginContainerDomainName}{m_roleId}";
                string friendlyName = m_pluginContainerDomainName;
                var role = m_datastoreProxy.EntityManager.GetEntity<IBORole>(m_roleId);

                // Create the service host proxy.
                string serverUri = GSpotProtocol.CreateUri(ServiceDomain.ServerGuid.ToString());
                // The Custom loading strategy runs the domain in the process named by ProcessName.
                // Derived classes can override that property.
                var domainInfo = new ServiceDomainCreationInfo(domainName, LoadingStrategyType.Custom, ProcessName);
                m_serviceHostProxy = ServicePortal.CreateServiceHostProxy(serverUri);

                // Destroy the service if it already exists.
                if (await m_serviceHostProxy.ServiceDomainExistsAsync(domainName))
                {
                    // Removing an existing domain of the same name means
                    // CreateServiceIfNotExistAsync below creates a fresh container instead of
                    // finding the old one and skipping creation.
                    await m_serviceHostProxy.DestroyServiceDomainAsync(domainName);
                }

                // There is no attempt limit. The loop ends only when creation reports true or an
                // exception leaves the method.
                bool created = false;
                while (created == false)
                {
                    // Try to create the service.
                    created = await m_serviceHostProxy.CreateServiceIfNotExistAsync(
                        domainInfo,
                        typeof(PluginContainer),
                        friendlyName,
                        null);

                    if (created == false)
                    {
                        // Waits 15 seconds before the next attempt.
                        await Task.Delay(CreateRetryTimeout);
                    }
                }

                // Get the service proxy.
                m_pluginContainer = ServicePortal.CreateServiceProxy<IPluginContainer>(serverUri + domainInfo.ServiceDomainId + "/" + friendlyName);
                // Each call to the container times out after the same 15000 ms.
                ServiceProxy.SetRequestTimeout(m_pluginContainer, CreateRetryTimeout);
                // Runs OnServiceLost when the container stops being reachable, which in turn can
                // end this process.
                ServiceProxy.SubscribeServiceLost(m_pluginContainer, OnServiceLost);

                // Access token descriptor.
                GlobalTokenCacheRequestParameters accessTokenDescriptor =
                    new WebTokenDescriptor(new List<Guid>())
                    .CreateRequest();

                // The token request has an empty Guid list. ConfigureAwait(false) lets the
                // remaining steps continue on a thread-pool thread.
                AccessTokenResult accessToken = await MainProxy.SecurityTokenManager.GetAccessTokenAsync(accessTokenDescriptor).ConfigureAwait(false);

                // Start the plugin container.
                await m_pluginContainer.StartAsync(
                    ServiceUri,
                    role.EntityGuid,
                    role.RoleSubType,
                    m_agentId,
                    m_rest.GetUrl(false),
                    $"Token {accessToken.TokenAsString}",
                    cert.Thumbprint);

                // The success status is set only after StartAsync completes. Any exception skips
                // it and goes to the catch.
                SetDiagnostic(PluginContainerStatus, Result.Success, "", "");
            }
            catch (Exception e)
            {
                ServiceLogger.TraceError(e, "CreatePluginContainerAsync");
                // This is the same cleanup as a failed OnAgentReady, but the REST service created
                // there is left running.
                FreeAllSlot();
                RemoveAllDiagnostic();
                SetDiagnostic("Create", Result.Alarm, TLanguage.GetString(Constants.AgentServer_ROLE_STOPPED), e.ToString());
            }
        }

        /// <summary>
        /// Gives back every license grant, then marks this application's child entities as not
        /// running. Streamer disconnect and container loss both call it.
        /// </summary>
        private void SetChildrenNotRunning()
        {
            lock (m_licenseUsage)
            {
                foreach (var val in m_licenseUsage)
                {
                    // Elements whose count is zero or less are dropped without a decrement call.
                    if (val.Count > 0)
                    {
                        m_datastoreProxy.LicenseManager.DecrementLicense(val.Key, val.Count);
                    }
                }
                // The list is cleared under the lock, so a concurrent ModifyLicense sees either
                // all grants or none.
                m_licenseUsage.Clear();
            }

            // When the proxy is logged off, entity states are left unchanged, but licenses are
            // still returned above.
            if (m_datastoreProxy.IsLoggedOn)
            {
                // Every change is made inside one queued work item that this call waits for.
                // SafeUpdateDS then commits them together.
                m_datastoreProxy.EntityManager.QueueAndWaitUpdateWorkItem(() =>
                {
                    foreach (Guid entityId in m_datastoreProxy.EntityManager.GetEntity<IBORole>(m_roleId).GetOwnershipEntities(EntityType.ApplicationServer, false, true))
                    {
                        var entity = m_datastoreProxy.EntityManager.GetEntity<IBOEntity>(entityId);
                        // Only entities whose master application is this proxy's application are
                        // changed, so children managed by other agents keep their state.
                        if (entity.Owners.MasterApplication == ProxyId)
                        {
                            entity.SetRunningState(DateTime.UtcNow, RunningState.NotRunning);
                            // For applications, the logged user is also reset to Guid.Empty.
                            if (entity.Type == EntityType.Application)
                            {
                                (entity as IBOApplication).LoggedUser = Guid.Empty;
                            }
                        }
                    }
                    m_datastoreProxy.EntityManager.SafeUpdateDS();
                });
            }
        }

        #endregion

        #region RoleProvider Configuration

        private void InitializeDatabaseLayer()
        {
            try
            {
                //Load the role entity.
                var role = m_datastoreProxy.EntityManager.GetEntity<IBORole>(m_roleId);
                RestRoleConfig config = RestRoleConfig.Load(role.SpecificXml);

                // A layer is created only when the configuration enables a database and the role
                // currently runs on this agent. The m_database null check keeps repeated calls
                // from creating a second layer.
                if (config.SupportDatabase && role.CurrentServer == m_agentId && m_database == null)
                {
                    // Saved so that later configuration updates can be compared with it.
                    m_databaseConfiguration = role.GetDatabaseConfiguration();

                    // Initialize database layer.
                    m_database = new PluginDatabaseLayer(m_datastoreProxy, ServiceLogger, m_plugin);
                    // Both handlers are attached before Initialize and Start, so state changes
                    // raised while starting are reported.
                    m_database.DatabaseStateChanged += OnDatabaseStateChanged;
                    m_database.DatabaseCleanup += OnRoleDatabaseCleanup;
                    m_database.Initialize(m_roleId, ServiceDomain);
                    m_database.Start();
                }
            }
            catch (Exception e)
            {
                // A failure is only logged and no diagnostic is raised.
                ServiceLogger.TraceError(e, "Failed to start database");
            }
        }

        #endregion

        #region IRestRoleAgentPluginService Implementation

        public void SetDatabaseScripts(DatabaseScriptsParam scripts)
        {
            // Scalar fields are overwritten, but upgrade items are appended. Calling this twice
            // therefore adds the upgrade list twice.
            m_plugin.CreationScript = scripts.CreationScript;
            m_plugin.ExpectedVersion = scripts.ExpectedVersion;
            foreach (var item in scripts.UpgradeItems)
            {
                m_plugin.UpgradeItems.Add(new PluginUpgradeItem()
                {
                    SourceVersion = item.SourceVersion,
                    TargetVersion = item.TargetVersion,
                    UpgradeScript = item.UpgradeScript
                });
            }

            // Starts the database layer only now, once the scripts it needs are in m_plugin.
            InitializeDatabaseLayer();
        }

        /// <summary>
        /// The warning flag maps to Warning or Success; this path never raises an Alarm. An empty
        /// message makes SetDiagnostic remove the context instead.
        /// </summary>
        public void OnNewDiagnostic(string context, bool warning, string message, string details)
        {
            // Ensure that message includes the external role (agent) name.
            if (!string.IsNullOrEmpty(message))
            {
                 // For example, agent "Srv1" and message "Port busy" give "Srv1: Port busy".
                 // SetDiagnostic then sees the name already present and does not add it again.
                 message = m_datastoreProxy.EntityManager.GetEntity<IBOEntity>(m_agentId).Name + ": " + message;
            }

            SetDiagnostic(context, warning ? Result.Warning : Result.Success, message, details);
        }

        public void OnStreamerConnected(bool connected)
        {
            // The null-conditional operators let this run before the agent is ready. The server
            // name then falls back to an empty string.
            IBOServer server = m_datastoreProxy?.EntityManager?.GetEntity<IBOServer>(m_agentId);
            if (!connected)
            {
                // A disconnect frees slots, resets diagnostics to the stopped warning, returns
                // licenses and marks child entities not running.
                FreeAllSlot();
                RemoveAllDiagnostic();

                string Msg = String.Format(TLanguage.GetString(Constants.RESTAPI_CREATE_STOP),
                    server != null ? server.Name : "");
                SetDiagnostic("Create", Result.Warning, Msg, "");

                SetChildrenNotRunning();
            }
            else
            {
                // A connection replaces the "Create" warning from OnAgentReady with the success
                // message.
                string Msg = String.Format(TLanguage.GetString(Constants.RESTAPI_CREATE_SUCCESS),
                    server != null ? server.Name : "");
                SetDiagnostic("Create", Result.Success, Msg, "");
            }
        }

        public Dictionary<Guid, Guid> GetRoleAgentApplication()
        {
            // Blocks until the role proxy answers, and rethrows any failure.
            return RoleProxy.GetRoleAgentApplicationAsync().GetResultOrRethrow();
        }

        /// <summary>
        /// Grants are tracked per tag, compared without regard to case. A positive count for a tag
        /// already held returns Success without a second increment. A negative count for an unknown
        /// tag is a no-op. Zero changes nothing. Example: (item, 3, "cam") adds an element with
        /// Count 3; (item, -1, "cam") leaves Count 2; a further (item, -2, "cam") reaches 0 and
        /// removes the element.
        /// </summary>
        public ApiLicenseRequestError ModifyLicense(ApiLicenseItem item, int count, string tag)
        {
            string licence = LicenseItemConverter.ConvertToInternal(item);
            var licItem = new LicenseItem(licence);
            LicenseElement el = null;
            LicenseRequestError result = LicenseRequestError.Success;
            lock (m_licenseUsage)
            {
                el = m_licenseUsage.FirstOrDefault(x => x.Tag.EqualsIgnoreCase(tag));
                if (count > 0)
                {
                    if (el != null)
                    {
                        return ApiLicenseRequestError.Success;
                    }

                    el = new LicenseElement(licItem, count, tag);
                    // The element is recorded below only if the license manager reports success. A
                    // refused increment leaves no trace in m_licenseUsage.
                    result = m_datastoreProxy.LicenseManager.IncrementLicense(licItem, count);
                }
                else if (count < 0)
                {
                    if (el == null)
                    {
                        return ApiLicenseRequestError.Success;
                    }

                    el.Count += count;
                    // The manager is decremented by the absolute value, so -2 gives back two
                    // units.
                    m_datastoreProxy.LicenseManager.DecrementLicense(licItem, Math.Abs(count));
                    result = LicenseRequestError.Success;
                }

                if (result == LicenseRequestError.Success)
                {
                    if (count > 0)
                    {
                        m_licenseUsage.Add(el);
                    }
                    else if (count < 0 && el.Count == 0)
                    {
                        // Removal happens only when the count lands exactly on zero.
                        m_licenseUsage.RemoveAll(x => x.Tag.EqualsIgnoreCase(tag));
                    }
                }
            }
            // Maps the internal LicenseRequestError to the API enumeration returned to the caller.
            return (ApiLicenseRequestError)EnumerationConverter.ConvertToExternal(result);
        }

        public bool ReserveSlot(string groupId, string slotId, int maxAllowed)
        {
            // Without a role proxy no slot can be reserved, and false is returned.
            if (RoleProxy == null)
            {
                return false;
            }
            // Slots are reserved under this agent's id and the call blocks until the proxy
            // answers. maxAllowed caps how many slots the group may hold.
            return RoleProxy.ReserveSlot(m_agentId, groupId, slotId, maxAllowed).GetAwaiter().GetResult();
        }

        public void FreeSlot(string groupId, string slotId)
        {
            RoleProxy?.FreeSlot(m_agentId, groupId, slotId);
        }

        public void FreeAllSlot()
        {
            // Releases every slot held under this agent's id. All of the failure, disconnect and
            // container-loss paths call it.
            RoleProxy?.FreeAllSlot(m_agentId);
        }

        public int GetSlotCount(string groupId)
        {
            // Reports zero when there is no role proxy.
            if (RoleProxy == null)
            {
                return 0;
            }

            return RoleProxy.GetSlotCount(groupId).Result;
        }

        /// <summary>
        /// Start OpenId server 
        /// </summary>
        public void StartOpenIdServer(string applicationPath, int port)
        {
            // Ensure the web server is properly disposed.
            if (m_authWebServer != null)
            {
                // Calling again disposes the running server first, so the field holds one server
                // at most, and a new call can move it to another path or port.
                m_authWebServer.Dispose();
                m_authWebServer = null;
            }

            // Create new web server configuration.
            AuthWebServerConfiguration config =
                WebAuthenticationUtilities.CreateServerConfigurationAsync(ServiceDomain, applicationPath, null, port).GetAwaiter().GetResult();

            // Create new web server.
            m_authWebServer = WebAuthenticationUtilities.CreateServer(config);

            // InitializeAsync is not awaited, so this method returns before the server has
            // finished initializing.
            m_authWebServer.InitializeAsync();
        }

        #endregion

        #region Protected methods

        //Is call when plugin agent service is not reachable. We want to kill the non reachable sub-process if it is one.
        private void OnServiceLost(object sender, ServiceLostEventArgs serviceLostEventArgs)
        {
            try
            {
                // The agent name is filled into the message only when the server entity is found.
                // Otherwise the text is used as it is.
                string Msg = TLanguage.GetString(Constants.RESTAPI_CREATE_PLUGIN_LOST);
                IBOServer server = m_datastoreProxy?.EntityManager?.GetEntity<IBOServer>(m_agentId);
                if (server != null)
                {
                    Msg = string.Format(Msg, server.Name);
                }

                // Slots, diagnostics, licenses and child states are cleared before the plugin
                // destroys itself.
                FreeAllSlot();
                RemoveAllDiagnostic();
                SetDiagnostic(PluginContainerStatus, Result.Warning, Msg, "");
                ServiceLogger.TraceInformation(Msg);

                SetChildrenNotRunning();

                //Kill himself if he is in a Sub-process.
                ThreadPool.QueueUserWorkItem((d) =>
                {
                    // Runs on a thread-pool thread, so the handler returns without waiting. The
                    // process is killed only under the Custom or IsolatedProcess loading
                    // strategies, so an agent running in the main process is not terminated.
                    AutoDestroy();
                    if (ServiceDomain.LoadingStrategy == LoadingStrategyType.Custom ||
                        ServiceDomain.LoadingStrategy == LoadingStrategyType.IsolatedProcess)
                    {
                        Process.GetCurrentProcess().Kill();
                    }
                });
            }
            catch (Exception e)
            {
                ServiceLogger.TraceError(e);
            }
        }

        private void OnDatabaseStateChanged(object sender, Lantedor.DatabaseManagement.DatabaseStateEventArgs e)
        {
            // After disposal m_database is null, and every branch below reads its server and
            // database names.
            if (IsDisposed)
            {
                return;
            }

            DiagnosticLogItem diagnosticMessage;
            string traceMessage;
            // Every branch assigns result, so the "PluginDatabase" diagnostic is Success only for
            // Connected and Warning for all other states.
            Result result = Result.Alarm;

            LogSeverity logLevel;
            switch (e.State)
            {
                case Notifications.DatabaseState.BackingUp:
                    {
                        diagnosticMessage = new WarningDiagnosticMessage(TLanguage.GetString(Constants.DATABASE_STATE_BACKING_UP));
                        result = Result.Warning;
                        traceMessage = "Database is being backed-up: " + m_database.ServerName + " - " + m_database.DatabaseName;
                        logLevel = LogSeverity.Info;
                        break;
                    }
                case Notifications.DatabaseState.CleaningUp:
                    {
                        diagnosticMessage = new WarningDiagnosticMessage(TLanguage.GetString(Constants.DATABASE_STATE_CLEANING_UP));
                        result = Result.Warning;
                        traceMessage = "Database is being cleaned-up: " + m_database.ServerName + " - " + m_database.DatabaseName;
                        logLevel = LogSeverity.Info;
                        break;
                    }
                case Notifications.DatabaseState.Connected:
                    {
                        diagnosticMessage = new SuccessDiagnosticMessage("");
                        traceMessage = "Database connection established to " + m_database.ServerName + "\\" + m_database.DatabaseName;
                        logLevel = LogSeverity.Info;
                        result = Result.Success;
                        break;
                    }
                case Notifications.DatabaseState.Creating:
                    {
                        diagnosticMessage = new WarningDiagnosticMessage(TLanguage.GetString(Constants.DATABASE_STATE_CREATING));
                        result = Result.Warning;
                        traceMessage = "Database is being created: " + m_database.ServerName + " - " + m_database.DatabaseName;
                        logLevel = LogSeverity.Info;
                        break;
                    }
                case Notifications.DatabaseState.Dropping:
                    {
                        diagnosticMessage = new WarningDiagnosticMessage(TLanguage.GetString(Constants.DATABASE_STATE_DROPING));
                        result = Result.Warning;
                        traceMessage = "Database is being dropped: " + m_database.ServerName + " - " + m_database.DatabaseName;
                        logLevel = LogSeverity.Info;
                        break;
                    }
                case Notifications.DatabaseState.Restoring:
                    {
                        diagnosticMessage = new WarningDiagnosticMessage(TLanguage.GetString(Constants.DATABASE_STATE_RESTORING));
                        result = Result.Warning;
                        traceMessage = "Database is being restored: " + m_database.ServerName + " - " + m_database.DatabaseName;
                        logLevel = LogSeverity.Info;
                        break;
                    }
                case Notifications.DatabaseState.Starting:
                    {
                        diagnosticMessage = new WarningDiagnosticMessage(TLanguage.GetString(Constants.DATABASE_STATE_STARTING));
                        result = Result.Warning;
                        traceMessage = "Database layer is starting: " + m_database.ServerName + " - " + m_database.DatabaseName;
                        logLevel = LogSeverity.Info;
                        break;
                    }
                case Notifications.DatabaseState.Upgrading:
                    {
                        diagnosticMessage = new WarningDiagnosticMessage(TLanguage.GetString(Constants.DATABASE_STATE_UPGRADING));
                        result = Result.Warning;
                        traceMessage = "Database is being upgraded: " + m_database.ServerName + " - " + m_database.DatabaseName;
                        logLevel = LogSeverity.Info;
                        break;
                    }
                case Notifications.DatabaseState.WaitingForUpgrade:
                    {
                        diagnosticMessage = new WarningDiagnosticMessage(TLanguage.GetString(Constants.DATABASE_STATE_WAITING_FOR_UPGRADE));
                        result = Result.Warning;
                        traceMessage = "Database is waiting to be upgraded: " + m_database.ServerName + " - " + m_database.DatabaseName;
                        logLevel = LogSeverity.Info;
                        break;
                    }
                case Notifications.DatabaseState.Disconnected:
                    {
                        diagnosticMessage = new ErrorDiagnosticMessage(string.Format(TLanguage.GetString(Constants.DATABASE_STATE_NO_CONNECTION),
                            m_database.ServerName, m_database.DatabaseName), null);
                        result = Result.Warning;
                        traceMessage = "Database disconnected: " + m_database.ServerName + " - " + m_database.DatabaseName;
                        // Disconnects caused by a full disk, a role stop or a software shutdown
                        // are logged as Info. Any other reason is logged as a Warning.
                        if (e.TransitionReason == TransitionReason.DiskFull
                            || e.TransitionReason == TransitionReason.RoleStopped
                            || e.TransitionReason == TransitionReason.SoftwareShutdown)
                        {
                            logLevel = LogSeverity.Info;
                        }
                        else
                        {
                            logLevel = LogSeverity.Warning;
                        }
                        break;
                    }
                case Notifications.DatabaseState.Error:
                    {
                        diagnosticMessage = new ErrorDiagnosticMessage(string.Format(TLanguage.GetString(Constants.DATABASE_STATE_NO_CONNECTION),
                            m_database.ServerName, m_database.DatabaseName), null);
                        result = Result.Warning;
                        traceMessage = "Database connection unavailable due to an error: " + m_database.ServerName + " - " + m_database.DatabaseName;
                        // An error state is traced at Error level, while the diagnostic itself
                        // stays a Warning.
                        logLevel = LogSeverity.Error;
                        break;
                    }
                case Notifications.DatabaseState.ResolvingConflicts:
                    {
                        diagnosticMessage = new ErrorDiagnosticMessage(string.Format(TLanguage.GetString(Constants.DATABASE_STATE_RESOLVING_CONFLICTS), (m_database.ServerName + " - " + m_database.DatabaseName)), null);
                        result = Result.Warning;
                        traceMessage = "Database Conflict resolution in progress: " + m_database.ServerName + " - " + m_database.DatabaseName;
                        logLevel = LogSeverity.Info;
                        break;
                    }
                default:
                    {
                        // Any state not listed also falls back to the no-connection message. The
                        // trace includes the state value so it can be identified.
                        diagnosticMessage = new ErrorDiagnosticMessage(string.Format(TLanguage.GetString(Constants.DATABASE_STATE_NO_CONNECTION), m_database.ServerName,
                            m_database.DatabaseName), null);
                        result = Result.Warning;
                        traceMessage = string.Format("Unexpected database state: {0}.  Server: {1}, Database: {2} ", e.State,
                            m_database.ServerName, m_database.DatabaseName);
                        logLevel = LogSeverity.Error;
                        break;
                    }
            }

            ServiceLogger.Trace(logLevel, new Lantedor.Diagnostics.Logging.TraceEntry() { Message = traceMessage });
            // What SetDiagnostic does depends on the message: empty text removes the
            // "PluginDatabase" context, and any other text adds or replaces it.
            SetDiagnostic("PluginDatabase", result, diagnosticMessage.Message, diagnosticMessage.Details);
        }

        private Database.Interfaces.IDatabaseConfiguration GetPluginDatabaseConfig()
        {
            // The role id in "N" format (32 hex digits, no hyphens) gives each role's plugin
            // database a distinct name, paired with the role's stored database configuration.
            return new PluginDatabaseConfiguration("Lantedor.SecurityCenterPlugin." + m_roleId.ToString("N"), m_databaseConfiguration);
        }

        private void OnRoleDatabaseCleanup(object sender, DatabaseCleanupEventArgs e)
        {
            // Passes the cleanup name and retention period on to the plugin support object.
            m_plugin?.DatabaseCleanup(e.Name, e.RetentionPeriod);
        }

        private void OnProxyEntityInvalidated(object sender, EntityInvalidatedEventArgs e)
        {
            // Only updates for this role that carry the Config flag lead to a configuration check.
            foreach (var data in e.Updates)
            {
                if (data.EntityGuid == m_roleId)
                {
                    if (data.IsFlagSet(ValidFlags.Config))
                    {
                        OnRoleConfigurationUpdated();
                    }
                }
            }
        }

        /// <summary>
        /// Runs only after the database layer exists. The new configuration is pushed to m_plugin
        /// only when a previous one was stored and differs from it; a null stored value skips the
        /// update.
        /// </summary>
        protected virtual void OnRoleConfigurationUpdated()
        {
            if (m_database != null)
            {
                var role = m_datastoreProxy.EntityManager.GetEntity<IBORole>(m_roleId);
                if (role != null)
                {
                    Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities.IDatabaseConfiguration config = role.GetDatabaseConfiguration();
                    if (m_databaseConfiguration != null && !m_databaseConfiguration.Equals(config))
                    {
                        m_databaseConfiguration = config;
                        // Database configuration changed, so re-enable our plugin
                        m_plugin.SetDatabaseInformation(GetPluginDatabaseConfig());
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing while RoleProxy is null. A non-empty message is added under the context
        /// only when the proxy is logged on and the agent entity is found. An empty or null message
        /// removes that context. Both paths block until the role proxy answers.
        /// </summary>
        private void SetDiagnostic(string context, Result result, string message, string details)
        {
            if (RoleProxy == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(message))
            {
                if (m_datastoreProxy.IsLoggedOn)
                {
                    IBOEntity entity = m_datastoreProxy?.EntityManager?.GetEntity<IBOEntity>(m_agentId);
                    if (entity != null)
                    {
                        // The name is added only if it is missing, so messages from
                        // OnNewDiagnostic, which already carry it, are not prefixed twice.
                        if (!message.Contains(entity.Name))
                        {
                            message = entity.Name + ": " + message;
                        }
                        RoleProxy.AddDiagnosticAsync(m_agentId, context, result, message, details).WaitOrRethrow();
                    }
                }
            }
            else
            {
                RoleProxy.RemoveDiagnosticAsync(m_agentId, context).WaitOrRethrow();
            }
        }

        private void RemoveAllDiagnostic()
        {
            // Clears every diagnostic context registered for this agent, including "Create" and
            // the plugin container status.
            RoleProxy?.RemoveAllDiagnostic(m_agentId);
        }

        #endregion

        #region helper

        /// <summary>
        /// One license grant: the license item, the units currently held and the tag of the
        /// requester that asked for it.
        /// </summary>
        protected class LicenseElement
        {
            public LicenseItem Key { get; set; }
            public int Count { get; set; }
            public string Tag { get; set; }

            public LicenseElement(LicenseItem key, int count, string tag = null)
            {
                Key = key;
                Count = count;
                Tag = tag;
            }
        }

        public RestService RestService
        {
            get { return m_rest; }
        }

        public string RestUrl
        {
            // Null until OnAgentReady has created the REST service, and again after the agent goes
            // not ready.
            get { return m_rest?.GetUrl(false); }
        }

        public string ApplicationPath
        {
            get { return m_restPath; }
        }

        /// <summary>
        /// return the process name. if null, it will be inside the agent process
        /// </summary>
        public virtual string ProcessName
        {
            // CreatePluginContainerAsync reads this when building the container's service domain.
            get 
            {
                return null;
            }
        }

        public Guid ProxyId
        {
            get
            {
                // Guid.Empty before the first ready notification. SetChildrenNotRunning compares
                // entity master applications against this value.
                if (m_datastoreProxy == null)
                {
                    return Guid.Empty;
                }

                return m_datastoreProxy.ApplicationGuid;
            }
        }

        #endregion
    }
}
