// Stand-in for the platform's directory (datastore): one in-memory directory of entities and a
// proxy per role and per agent over it, each with its own application id and update thread.
// Not the platform's code; only what the plug-in and the example call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.Directory.Proxy;
using Lantedor.Platform.Interfaces.License;
using Lantedor.RoleManagement.Security;
using Lantedor.ServiceModel;
using Lantedor.Synergis.Common.Enumerations;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.EventArgs;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Workflows;

namespace Lantedor.Synergis.Common.Enumerations
{
    public enum RunningState { NotRunning, StartPending, Running, Error }

    public enum EntityType { Role, Server, IPDriver, Application, ApplicationServer }

    [Flags]
    public enum ValidFlags : uint { None = 0, Properties = 1, SpecificProperties = 2, SpecificData = 4, Config = 8, RunningState = 16 }
}

namespace Lantedor.Synergis.Common.Interfaces.DatastoreProxy
{
    public interface IDatastoreProxy
    {
        EntityManager EntityManager { get; }
        CertificateWorkflow WFCertificate { get; }
        LicenseManager LicenseManager { get; }
        SecurityTokenManager SecurityTokenManager { get; }
        bool IsLoggedOn { get; }
        Guid ApplicationGuid { get; }
    }

    /// <summary>Entities of the directory, seen through one proxy, with that proxy's update thread.</summary>
    public sealed class EntityManager
    {
        private readonly DirectoryProxy m_proxy;
        private readonly BlockingCollection<Action> m_queue = new();
        private readonly Thread m_thread;

        internal EntityManager(DirectoryProxy proxy)
        {
            m_proxy = proxy;
            m_thread = new Thread(Run) { IsBackground = true, Name = "Datastore update " + proxy.ApplicationGuid };
            m_thread.Start();
        }

        public event EventHandler<EntityInvalidatedEventArgs> EntityInvalidated;

        public T GetEntity<T>(Guid id) where T : class => m_proxy.Directory.Find(id) as T;

        public bool IsProxyThread() => Thread.CurrentThread == m_thread;

        public void QueueUpdateWorkItem(VoidDelegate action) => m_queue.Add(() => action());

        public void QueueAndWaitUpdateWorkItem(VoidDelegate action)
        {
            if (IsProxyThread())
            {
                action();
                return;
            }

            var done = new TaskCompletionSource();
            m_queue.Add(() =>
            {
                try
                {
                    action();
                    done.SetResult();
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            done.Task.GetAwaiter().GetResult();
        }

        /// <summary>Publishes every change made in the directory since the last publication.</summary>
        public void SafeUpdateDS() => m_proxy.Directory.Publish(m_proxy);

        internal void Raise(IReadOnlyList<EntityUpdate> updates, bool isLocal) =>
            QueueUpdateWorkItem(() => EntityInvalidated?.Invoke(m_proxy, new EntityInvalidatedEventArgs(updates, isLocal)));

        internal void Stop() => m_queue.CompleteAdding();

        private void Run()
        {
            foreach (var action in m_queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Datastore update failed: " + e);
                }
            }
        }
    }
}

namespace Lantedor.Synergis.Common.Interfaces.DatastoreProxy.EventArgs
{
    public sealed class EntityUpdate
    {
        public EntityUpdate(Guid entityGuid, ValidFlags flags)
        {
            EntityGuid = entityGuid;
            Flags = flags;
        }

        public Guid EntityGuid { get; }
        public ValidFlags Flags { get; }
        public bool IsFlagSet(ValidFlags flag) => (Flags & flag) == flag;
    }

    public sealed class EntityInvalidatedEventArgs : System.EventArgs
    {
        public EntityInvalidatedEventArgs(IReadOnlyList<EntityUpdate> updates, bool isLocalUpdate)
        {
            Updates = updates;
            IsLocalUpdate = isLocalUpdate;
        }

        public IReadOnlyList<EntityUpdate> Updates { get; }
        public bool IsLocalUpdate { get; }
    }
}

namespace Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Workflows
{
    public delegate void VoidDelegate();

    public sealed class CertificateWorkflow
    {
        private readonly EntityDirectory m_directory;

        internal CertificateWorkflow(EntityDirectory directory) => m_directory = directory;

        public X509Certificate2 GetCertificate(Guid certificateId, bool withPrivateKey) => m_directory.FindCertificate(certificateId);
    }
}

namespace Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities
{
    public interface IBOEntity
    {
        Guid EntityGuid { get; }
        string Name { get; }
        EntityType Type { get; }
        EntityOwners Owners { get; }
        RunningState RunningState { get; }
        void SetRunningState(DateTime time, RunningState state);
    }

    public interface IBOServer : IBOEntity
    {
        int WebPort { get; }
        int SecureWebPort { get; }
        Guid ServerCertificate { get; }
    }

    public interface IBOApplication : IBOEntity
    {
        Guid LoggedUser { get; set; }
    }

    public interface IBORole : IBOEntity
    {
        string SpecificXml { get; set; }
        Dictionary<Guid, int> RoleServers { get; }
        Guid CurrentServer { get; }
        Guid RoleSubType { get; set; }
        LoadingStrategyType OverriddenLoadingStrategy { get; set; }
        string ServiceDomain { get; set; }
        List<string> Capabilities { get; set; }
        IEnumerable<Guid> GetOwnershipEntities(EntityType type, bool recursive, bool includeSelfOwned);
        void SetErrorInformation(bool isError, int errorCode, string errorMessage);
        IDatabaseConfiguration GetDatabaseConfiguration();
    }

    public interface IDatabaseConfiguration
    {
        string ServerName { get; }
        string DatabaseName { get; }
        Lantedor.Data.SqlConnectionParameters CreateConnectionParameters(System.Data.SqlClient.SqlConnectionStringBuilder builder, bool pooling);
    }

    /// <summary>The role's database configuration; two equal configurations have the same server and database.</summary>
    public sealed record DatabaseConfiguration(string ServerName, string DatabaseName) : IDatabaseConfiguration
    {
        public Lantedor.Data.SqlConnectionParameters CreateConnectionParameters(System.Data.SqlClient.SqlConnectionStringBuilder builder, bool pooling)
        {
            builder.DataSource = ServerName;
            builder.InitialCatalog = DatabaseName;
            builder.Pooling = pooling;
            return new Lantedor.Data.SqlConnectionParameters(builder, null);
        }
    }

    public sealed class EntityOwners
    {
        public Guid MasterApplication { get; set; }
    }

    public class BOEntity : IBOEntity
    {
        public BOEntity(EntityType type, string name)
        {
            Type = type;
            Name = name;
        }

        public Guid EntityGuid { get; } = Guid.NewGuid();
        public string Name { get; }
        public EntityType Type { get; }
        public EntityOwners Owners { get; } = new();
        public RunningState RunningState { get; private set; }
        internal EntityDirectory Directory { get; set; }

        public void SetRunningState(DateTime time, RunningState state)
        {
            RunningState = state;
            Changed(ValidFlags.RunningState);
        }

        protected void Changed(ValidFlags flags) => Directory?.MarkChanged(EntityGuid, flags);
    }

    public sealed class BOServer : BOEntity, IBOServer
    {
        public BOServer(string name) : base(EntityType.Server, name) { }
        public int WebPort { get; init; }
        public int SecureWebPort { get; init; }
        public Guid ServerCertificate { get; init; }
    }

    public sealed class BOApplication : BOEntity, IBOApplication
    {
        private Guid m_loggedUser;

        public BOApplication(string name) : base(EntityType.Application, name) { }

        public Guid LoggedUser
        {
            get => m_loggedUser;
            set { m_loggedUser = value; Changed(ValidFlags.Properties); }
        }
    }

    public sealed class BORole : BOEntity, IBORole
    {
        private string m_specificXml = string.Empty;
        private IDatabaseConfiguration m_databaseConfiguration;
        private Guid m_roleSubType;
        private LoadingStrategyType m_loadingStrategy;
        private string m_serviceDomain;
        private List<string> m_capabilities = new();

        public BORole(string name) : base(EntityType.Role, name) { }

        public string SpecificXml
        {
            get => m_specificXml;
            set { m_specificXml = value; Changed(ValidFlags.SpecificProperties | ValidFlags.SpecificData); }
        }

        public Dictionary<Guid, int> RoleServers { get; } = new();
        public Guid CurrentServer { get; set; }
        public List<Guid> OwnedEntities { get; } = new();
        public bool IsInError { get; private set; }
        public string ErrorMessage { get; private set; }

        public Guid RoleSubType
        {
            get => m_roleSubType;
            set { m_roleSubType = value; Changed(ValidFlags.Properties); }
        }

        public LoadingStrategyType OverriddenLoadingStrategy
        {
            get => m_loadingStrategy;
            set { m_loadingStrategy = value; Changed(ValidFlags.Properties); }
        }

        public string ServiceDomain
        {
            get => m_serviceDomain;
            set { m_serviceDomain = value; Changed(ValidFlags.Properties); }
        }

        public List<string> Capabilities
        {
            get => m_capabilities;
            set { m_capabilities = value; Changed(ValidFlags.Properties); }
        }

        /// <summary>The owned entities of that type; applications count as application servers.</summary>
        public IEnumerable<Guid> GetOwnershipEntities(EntityType type, bool recursive, bool includeSelfOwned) =>
            OwnedEntities.Where(id => Directory?.Find(id) is { } e && (e.Type == type || (type == EntityType.ApplicationServer && e.Type == EntityType.Application))).ToList();

        public void SetErrorInformation(bool isError, int errorCode, string errorMessage)
        {
            IsInError = isError;
            ErrorMessage = errorMessage;
            Changed(ValidFlags.RunningState);
        }

        public IDatabaseConfiguration GetDatabaseConfiguration() => m_databaseConfiguration;

        public void SetDatabaseConfiguration(IDatabaseConfiguration configuration)
        {
            m_databaseConfiguration = configuration;
            Changed(ValidFlags.Config);
        }
    }
}

namespace Lantedor.Directory.Proxy
{
    /// <summary>The one in-memory directory: entities, certificates and the changes not yet published.</summary>
    public sealed class EntityDirectory
    {
        private readonly ConcurrentDictionary<Guid, BOEntity> m_entities = new();
        private readonly ConcurrentDictionary<Guid, X509Certificate2> m_certificates = new();
        private readonly Dictionary<Guid, ValidFlags> m_changes = new();
        private readonly List<DirectoryProxy> m_proxies = new();

        public T Add<T>(T entity) where T : BOEntity
        {
            entity.Directory = this;
            m_entities[entity.EntityGuid] = entity;
            return entity;
        }

        public Guid AddCertificate(X509Certificate2 certificate)
        {
            var id = Guid.NewGuid();
            m_certificates[id] = certificate;
            return id;
        }

        internal BOEntity Find(Guid id) => m_entities.TryGetValue(id, out var entity) ? entity : null;

        internal X509Certificate2 FindCertificate(Guid id) => m_certificates.TryGetValue(id, out var certificate) ? certificate : null;

        internal void MarkChanged(Guid id, ValidFlags flags)
        {
            lock (m_changes)
            {
                m_changes[id] = (m_changes.TryGetValue(id, out var old) ? old : ValidFlags.None) | flags;
            }
        }

        internal void Attach(DirectoryProxy proxy)
        {
            lock (m_proxies)
            {
                m_proxies.Add(proxy);
            }
        }

        internal void Detach(DirectoryProxy proxy)
        {
            lock (m_proxies)
            {
                m_proxies.Remove(proxy);
            }
        }

        /// <summary>Tells every proxy, on its own update thread, what changed since the last publication.</summary>
        internal void Publish(DirectoryProxy source)
        {
            List<EntityUpdate> updates;
            lock (m_changes)
            {
                updates = m_changes.Select(x => new EntityUpdate(x.Key, x.Value)).ToList();
                m_changes.Clear();
            }

            if (updates.Count == 0)
            {
                return;
            }

            DirectoryProxy[] proxies;
            lock (m_proxies)
            {
                proxies = m_proxies.ToArray();
            }

            foreach (var proxy in proxies)
            {
                proxy.EntityManager.Raise(updates, proxy == source);
            }
        }
    }

    /// <summary>A logged-on proxy over the directory, with its own application id.</summary>
    public sealed class DirectoryProxy : IDatastoreProxy, IDisposable
    {
        public DirectoryProxy(EntityDirectory directory)
        {
            Directory = directory;
            EntityManager = new EntityManager(this);
            WFCertificate = new CertificateWorkflow(directory);
            directory.Attach(this);
        }

        public EntityDirectory Directory { get; }
        public Guid ApplicationGuid { get; } = Guid.NewGuid();
        public EntityManager EntityManager { get; }
        public CertificateWorkflow WFCertificate { get; }
        public LicenseManager LicenseManager { get; } = new();
        public SecurityTokenManager SecurityTokenManager { get; } = new();
        public bool IsLoggedOn => true;

        public void Dispose()
        {
            Directory.Detach(this);
            EntityManager.Stop();
        }
    }
}

namespace Lantedor.Directory.Proxy.Helpers
{
    public static class PrefetchHelper
    {
        /// <summary>The directory is in memory: every entity is already there to be read.</summary>
        public static void PrefetchEntitiesStandard(IDatastoreProxy proxy, IEnumerable<Guid> entities)
        {
        }
    }
}
