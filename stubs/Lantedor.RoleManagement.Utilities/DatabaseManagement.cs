// Stand-in for the platform's database layer of a role: an in-memory database server (databases
// by name, with their version and the scripts run on them) and the state machine that starts,
// creates, upgrades, backs up and restores a role's database. Not the platform's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Lantedor.DatabaseManagement;
using Lantedor.Diagnostics.Logging;
using Lantedor.RoleManagement.Utilities.Controls;
using Lantedor.RoleManagement.Utilities.DatabaseManagement.States;
using Lantedor.RoleManagement.Utilities.DatabaseManagement.Upgrades;
using Lantedor.ServiceModel.Publishing;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities;
using Lantedor.Synergis.Routables.Notifications;

namespace Lantedor.RoleManagement.Utilities.DatabaseManagement
{
    /// <summary>The in-memory database server.</summary>
    public static class DatabaseServer
    {
        private static readonly ConcurrentDictionary<string, Database> s_databases = new(StringComparer.OrdinalIgnoreCase);

        public static Database Find(string server, string name) => s_databases.TryGetValue(server + "\\" + name, out var database) ? database : null;

        public static Database Create(string server, string name) => s_databases.GetOrAdd(server + "\\" + name, _ => new Database());

        public sealed class Database
        {
            public int Version { get; set; }
            public List<string> Scripts { get; } = new();

            public void Run(string script)
            {
                lock (Scripts)
                {
                    Scripts.Add(script);
                }
            }
        }
    }

    public class DatabaseCreateInfo
    {
        public DatabaseCreateInfo(string server, string database, int expectedVersion)
        {
            Server = server;
            Database = database;
            ExpectedVersion = expectedVersion;
        }

        protected DatabaseCreateInfo(DatabaseCreateInfo info) : this(info.Server, info.Database, info.ExpectedVersion)
        {
        }

        public string Server { get; }
        public string Database { get; }
        public int ExpectedVersion { get; }
    }

    public sealed class DatabaseBackupRestoreInfo
    {
        public DatabaseBackupRestoreInfo(string folder) => Folder = folder;

        public string Folder { get; }
    }

    /// <summary>Which class runs each state: a role may put its own in place of the platform's.</summary>
    public sealed class DatabaseStateFactory
    {
        private readonly Dictionary<Type, Type> m_states = new();

        public void AddOrUpdateState<TState>() where TState : DatabaseStateBase
        {
            m_states[typeof(TState).BaseType] = typeof(TState);
            m_states[typeof(TState)] = typeof(TState);
        }

        internal DatabaseStateBase Create<TState>(object info) =>
            (DatabaseStateBase)Activator.CreateInstance(m_states.TryGetValue(typeof(TState), out var type) ? type : typeof(TState), info);
    }

    public abstract class DatabaseStateMachine : IDisposable
    {
        private readonly DatabaseStateFactory m_stateFactory = new();

        protected DatabaseStateMachine(DatabaseTypes databaseType, int expectedDatabaseVersion, ILogger logger)
        {
            ExpectedVersion = expectedDatabaseVersion;
            OverrideDatabaseStates(m_stateFactory);
        }

        public event EventHandler<DatabaseStateEventArgs> DatabaseStateChanged;

        public DatabaseState State { get; private set; } = DatabaseState.Disconnected;
        public int ExpectedVersion { get; }

        /// <summary>Starting, then Creating for an absent database or Upgrading for an older one, then Connected.</summary>
        internal void Start(string server, string name, IEnumerable<UpgradeItem> upgrades)
        {
            SetState(DatabaseState.Starting, TransitionReason.None);
            var database = DatabaseServer.Find(server, name);
            if (database == null)
            {
                GoToCreating(new DatabaseCreateInfo(server, name, ExpectedVersion));
            }
            else if (database.Version < ExpectedVersion)
            {
                SetState(DatabaseState.Upgrading, TransitionReason.Outdated);
                foreach (var upgrade in upgrades.Where(x => x.TargetVersion <= ExpectedVersion))
                {
                    if (upgrade.SourceVersion == database.Version)
                    {
                        upgrade.Apply(database);
                        database.Version = upgrade.TargetVersion;
                    }
                }
            }

            SetState(DatabaseState.Connected, TransitionReason.UpToDate);
        }

        internal void Stop() => SetState(DatabaseState.Disconnected, TransitionReason.RoleStopped);

        internal void Backup(string folder)
        {
            GoToBackingUp(new DatabaseBackupRestoreInfo(folder));
            SetState(DatabaseState.Connected, TransitionReason.Completed);
        }

        internal void Restore(string folder)
        {
            GoToRestoring(new DatabaseBackupRestoreInfo(folder));
            SetState(DatabaseState.Connected, TransitionReason.Completed);
        }

        protected virtual void OverrideDatabaseStates(DatabaseStateFactory stateFactory)
        {
        }

        protected virtual void GoToCreating(DatabaseCreateInfo info) => GoToState<CreatingState>(info, TransitionReason.Absent);

        protected virtual void GoToBackingUp(DatabaseBackupRestoreInfo info) => SetState(DatabaseState.BackingUp, TransitionReason.BackupRequested);

        protected virtual void GoToRestoring(DatabaseBackupRestoreInfo info) => SetState(DatabaseState.Restoring, TransitionReason.RestoreRequested);

        protected void GoToState<TState>(object info, TransitionReason reason) where TState : DatabaseStateBase
        {
            var state = m_stateFactory.Create<TState>(info);
            SetState(state.State, reason);
            state.Run();
        }

        private void SetState(DatabaseState state, TransitionReason reason)
        {
            State = state;
            DatabaseStateChanged?.Invoke(this, new DatabaseStateEventArgs(state, reason));
        }

        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>A role's database, run by its state machine on the in-memory server.</summary>
    public abstract class RoleDatabaseLayer : IDisposable
    {
        private static readonly ConcurrentDictionary<RoleDatabaseLayer, bool> s_running = new();
        private readonly IDatastoreProxy m_proxy;
        private DatabaseStateMachine m_stateMachine;

        protected RoleDatabaseLayer(IDatastoreProxy proxy) => m_proxy = proxy;

        /// <summary>The started layers of this process, for the host's calls.</summary>
        public static IEnumerable<RoleDatabaseLayer> Running => s_running.Keys;

        public event EventHandler<DatabaseStateEventArgs> DatabaseStateChanged;
        public event EventHandler<DatabaseCleanupEventArgs> DatabaseCleanup;

        public string ServerName { get; private set; }
        public string DatabaseName { get; private set; }
        public DatabaseState State => m_stateMachine?.State ?? DatabaseState.Disconnected;

        protected DatabaseStateMachine StateMachine
        {
            get => m_stateMachine;
            set
            {
                m_stateMachine = value;
                m_stateMachine.DatabaseStateChanged += (sender, e) => DatabaseStateChanged?.Invoke(this, e);
            }
        }

        /// <summary>Reads the role's database configuration.</summary>
        public void Initialize(Guid roleId, ServiceDomain serviceDomain)
        {
            var configuration = m_proxy.EntityManager.GetEntity<IBORole>(roleId).GetDatabaseConfiguration();
            ServerName = configuration.ServerName;
            DatabaseName = configuration.DatabaseName;
        }

        public void Start()
        {
            s_running[this] = true;
            m_stateMachine.Start(ServerName, DatabaseName, GetDatabaseUpgradeItems());
        }

        public void Stop() => m_stateMachine.Stop();

        /// <summary>Host call: backs the database up to the folder.</summary>
        public void Backup(string folder) => m_stateMachine.Backup(folder);

        /// <summary>Host call: restores the database from the folder.</summary>
        public void Restore(string folder) => m_stateMachine.Restore(folder);

        /// <summary>Host call: asks for the cleanup of the named data older than the retention period.</summary>
        public void RequestCleanup(string name, int retentionPeriod) => DatabaseCleanup?.Invoke(this, new DatabaseCleanupEventArgs(name, retentionPeriod));

        protected virtual IEnumerable<UpgradeItem> GetDatabaseUpgradeItems() => Enumerable.Empty<UpgradeItem>();

        public void Dispose()
        {
            s_running.TryRemove(this, out _);
            m_stateMachine?.Dispose();
        }
    }
}

namespace Lantedor.RoleManagement.Utilities.DatabaseManagement.States
{
    public abstract class DatabaseStateBase
    {
        public abstract DatabaseState State { get; }

        protected internal abstract void Run();
    }

    /// <summary>Creates the database with its tables script, at the expected version.</summary>
    public class CreatingState : DatabaseStateBase
    {
        protected readonly DatabaseCreateInfo m_databaseInfo;

        public CreatingState(DatabaseCreateInfo info) => m_databaseInfo = info;

        public override DatabaseState State => DatabaseState.Creating;

        protected virtual string GetSpecificTablesCreationScript() => string.Empty;

        protected internal override void Run()
        {
            var database = DatabaseServer.Create(m_databaseInfo.Server, m_databaseInfo.Database);
            database.Run(GetSpecificTablesCreationScript());
            database.Version = m_databaseInfo.ExpectedVersion;
        }
    }
}

namespace Lantedor.RoleManagement.Utilities.DatabaseManagement.Upgrades
{
    public abstract class UpgradeItem
    {
        protected UpgradeItem(int sourceVersion, int targetVersion)
        {
            SourceVersion = sourceVersion;
            TargetVersion = targetVersion;
        }

        public int SourceVersion { get; }
        public int TargetVersion { get; }

        public abstract void Apply(DatabaseServer.Database database);
    }

    public sealed class ScriptUpgradeItem : UpgradeItem
    {
        private readonly string m_script;

        public ScriptUpgradeItem(int sourceVersion, int targetVersion, string script) : base(sourceVersion, targetVersion) => m_script = script;

        public override void Apply(DatabaseServer.Database database) => database.Run(m_script);
    }
}
