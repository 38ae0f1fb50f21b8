/*
 * Connects a role plugin's own database support to the platform's database layer.
 * PluginDatabaseConfiguration exposes connection details built from an internal configuration
 * tagged with an application name. PluginDatabaseLayer reads upgrade scripts from the supplied
 * IDatabaseSupport, orders them by source version and lets the last one's target version override
 * the expected database version its state machine checks against. PluginDatabaseStateMachine keeps
 * the backup or restore info only while backing up or restoring, which is what BackupRestoreFolder
 * reads, and sends database creation through PluginCreatingState carrying the plugin's support
 * object.
 */
using Lantedor.Data;
using Lantedor.Diagnostics.Logging;
using Lantedor.DatabaseManagement;
using Lantedor.RoleManagement.Utilities.DatabaseManagement;
using Lantedor.Synergis.Common.Enumerations;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy;
using Lantedor.Synergis.Routables.Actions.Diagnostic;
using Lantedor.Synergis.Routables.Notifications;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Lantedor.Sdk.Rest.RolePlugin.Database.Interfaces;
using Lantedor.RoleManagement.Utilities.Controls;
using Lantedor.Sdk.Rest.RolePlugin.Database.States;
using Lantedor.RoleManagement.Utilities.DatabaseManagement.Upgrades;

namespace Lantedor.Sdk.Rest.RolePlugin.Database
{
    public class PluginDatabaseConfiguration : IDatabaseConfiguration
    {
        private readonly SqlConnectionParameters m_config;

        /// <inheritdoc />
        public string DatabaseInstance => m_config.ConnectionStringParts.DataSource;

        /// <inheritdoc />
        public string DatabaseName => m_config.ConnectionStringParts.InitialCatalog;

        /// <inheritdoc />
        public SqlCredential Credential => m_config.Credential;

        /// <inheritdoc />
        public string ConnectionString => m_config.ConnectionString;

        internal PluginDatabaseConfiguration(string appName, Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities.IDatabaseConfiguration internalConfig)
        {
            // The builder only sets ApplicationName, so the resulting connection parameters
            // identify the plugin by the given name.
            m_config = internalConfig.CreateConnectionParameters(new SqlConnectionStringBuilder {ApplicationName = appName}, false);
        }

        /// <inheritdoc />
        public SqlConnection CreateSqlConnection()
        {
            return m_config.CreateConfiguredConnection();
        }
    }

    public sealed class PluginDatabaseLayer : RoleDatabaseLayer
    {
        private readonly IDatabaseSupport m_databaseSupport;

        /// <summary>
        /// Falls back to an empty string when there is no state machine or no backup or restore is
        /// in progress.
        /// </summary>
        public string BackupRestoreFolder => StateMachine?.CurrentBackupRestoreInfo?.Folder ?? string.Empty;

        private PluginDatabaseStateMachine StateMachine
        {
            // The cast relies on the constructor having stored a PluginDatabaseStateMachine in the
            // base property.
            get => (PluginDatabaseStateMachine) base.StateMachine;
            set => base.StateMachine = value;
        }

        /// <inheritdoc />
        public string ComponentName => "Database";

        /// <inheritdoc />
        public bool IsRunning => State == DatabaseState.Online;

        /// <inheritdoc />
        public Exception LastError => null;

        public PluginDatabaseLayer(IDatastoreProxy proxy, ILogger logger, IDatabaseSupport databaseSupport) : base(proxy)
        {
            // Must be assigned before GetDatabaseUpgradeItems runs, because that iterator reads
            // m_databaseSupport.
            m_databaseSupport = databaseSupport;

            int expectedVersion = m_databaseSupport.ExpectedVersion;

            // The iterator is lazy, so Any and Last each enumerate it and each asks the support
            // object for its items again.
            var databaseUpgradeItems = GetDatabaseUpgradeItems();
            if (databaseUpgradeItems.Any())
            {
                // Example: items (2→3) and (1→2) are ordered to (1→2),(2→3), so the expected
                // version becomes 3 whatever ExpectedVersion says.
                expectedVersion = databaseUpgradeItems.Last().TargetVersion;
            }

            StateMachine = new PluginDatabaseStateMachine(logger, databaseSupport, expectedVersion);
        }
        protected override IEnumerable<UpgradeItem> GetDatabaseUpgradeItems()
        {
            // Support without the upgrade interface yields nothing, leaving the expected version
            // at ExpectedVersion.
            if (m_databaseSupport is not IDatabaseUpgradeSupport databaseUpgradeSupport)
            {
                yield break;
            }

            var baseDbUpgrades = databaseUpgradeSupport.GetDatabaseUpgradeItems();

            if (baseDbUpgrades == null || !baseDbUpgrades.Any())
            {
                yield break;
            }

            // Ordering by source version makes the steps run in sequence and puts the highest
            // source step last.
            foreach (IDatabaseUpgradeItem upgradeItem in baseDbUpgrades.OrderBy(i => i.SourceVersion))
            {
                yield return new ScriptUpgradeItem(upgradeItem.SourceVersion, upgradeItem.TargetVersion, upgradeItem.UpgradeScript);
            }
        }
    }

    internal sealed class PluginDatabaseStateMachine : DatabaseStateMachine
    {
        private readonly IDatabaseSupport m_databaseSupport;

        /// <summary>
        /// Gets the current backup restore information.
        /// </summary>
        public DatabaseBackupRestoreInfo CurrentBackupRestoreInfo { get; private set; }

        public PluginDatabaseStateMachine(ILogger logger, IDatabaseSupport databaseSupport, int expectedDatabaseVersion)
            : base(DatabaseTypes.App, expectedDatabaseVersion, logger)
        {
            m_databaseSupport = databaseSupport;
            // Unsubscribed in Dispose before the base cleanup.
            DatabaseStateChanged += OnPluginDatabaseStateChanged;
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            DatabaseStateChanged -= OnPluginDatabaseStateChanged;
            base.Dispose(disposing);
        }

        private void OnPluginDatabaseStateChanged(object sender, DatabaseStateEventArgs e)
        {
            // Any state other than backing up or restoring drops the info, so BackupRestoreFolder
            // goes back to empty.
            if (e.State != DatabaseState.BackingUp && e.State != DatabaseState.Restoring)
            {
                CurrentBackupRestoreInfo = null;
            }
        }

        protected override void GoToBackingUp(DatabaseBackupRestoreInfo info)
        {
            // Set before the base transition so the info is already present when the BackingUp
            // state change is raised; the handler keeps it for that state.
            CurrentBackupRestoreInfo = info;
            base.GoToBackingUp(info);
        }

        /// <summary>
        /// Registers PluginCreatingState in the factory, replacing any registration already there.
        /// </summary>
        protected override void OverrideDatabaseStates(DatabaseStateFactory stateFactory)
        {
            //Make sure that we always use our own state in case the driver doesn't create it
            stateFactory.AddOrUpdateState<PluginCreatingState>();
        }

        protected override void GoToCreating(DatabaseCreateInfo info)
        {
            // Passes the plugin's support object with the creation info so the creating state can
            // use it.
            GoToState<PluginCreatingState>(new PluginCreatingStateInfo(info, m_databaseSupport), TransitionReason.Absent);
        }

        protected override void GoToRestoring(DatabaseBackupRestoreInfo info)
        {
            CurrentBackupRestoreInfo = info;
            base.GoToRestoring(info);
        }
    }

    /// <summary>
    /// Plain settable holder; names default to empty strings, the retention period to 0 and enabled
    /// to false.
    /// </summary>
    public class PluginCleanupThreshold : IDatabaseCleanupThreshold
    {
        /// <inheritdoc />
        public string Name { get; set; } = "";

        /// <inheritdoc />
        public string Title { get; set; } = "";

        /// <inheritdoc />
        public int DefaultRetentionPeriod { get; set; }

        /// <inheritdoc />
        public bool DefaultIsEnabled { get; set; }
    }
}
