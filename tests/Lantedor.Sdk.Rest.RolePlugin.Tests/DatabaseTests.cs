/*
 * Checks the database layer that a REST role with SupportDatabase starts when its agent receives
 * the plug-in's database scripts. The tests cover where the layer starts, how it creates or
 * upgrades the database, and how its states reach the health diagnostics. WithDatabase loads a
 * two-server platform whose role points at a freshly named database on the "sql" server of the
 * in-memory DatabaseServer. Layers picks this test's layers out of the static
 * RoleDatabaseLayer.Running by that name. Both collections are static, so the unique name is what
 * keeps the tests apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lantedor.RoleManagement.Utilities.DatabaseManagement;
using Lantedor.Sdk.Rest.Client.Role;
using Lantedor.Sdk.Rest.Role.Proxy.Entities.Roles.ApiPluginRole;
using Lantedor.Sdk.Rest.RolePlugin.Database;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities;
using Lantedor.Synergis.Routables.Actions.Diagnostic;
using Lantedor.Synergis.Routables.Notifications;
using Xunit;

namespace Lantedor.Sdk.Rest.RolePlugin.Tests
{
    public class DatabaseTests
    {
        private static TestPlatform WithDatabase(bool supportDatabase = true)
        {
            var platform = new TestPlatform(servers: 2);
            platform.Role.SpecificXml = new RestRoleConfig { ExternalPlugin = true, SupportDatabase = supportDatabase }.ToString();
            platform.Role.SetDatabaseConfiguration(new DatabaseConfiguration("sql", "db" + Guid.NewGuid().ToString("N")));
            return platform.Load();
        }

        private static string DatabaseName(TestPlatform platform) => platform.Role.GetDatabaseConfiguration().DatabaseName;

        private static List<PluginDatabaseLayer> Layers(TestPlatform platform) =>
            RoleDatabaseLayer.Running.OfType<PluginDatabaseLayer>().Where(x => x.DatabaseName == DatabaseName(platform)).ToList();

        /// <summary>
        /// Every call has the same creation script. Each upgrade script names its source and
        /// target, so the order of the run scripts can be checked.
        /// </summary>
        private static DatabaseScriptsParam Scripts(params (int Source, int Target)[] upgrades) => new()
        {
            CreationScript = "CREATE TABLE Items (Id int)",
            UpgradeItems = upgrades.Select(x => new UpgradeScriptParam { SourceVersion = x.Source, TargetVersion = x.Target, UpgradeScript = $"UPGRADE {x.Source}-{x.Target}" }).ToList()
        };

        [Fact]
        public async Task LayerStartsOnceAndOnlyOnTheCurrentServerOfADatabaseRole()
        {
            await using var withoutDatabase = WithDatabase(supportDatabase: false);
            // A role without database support starts no layer, and neither does the second
            // server's agent of a role with it.
            withoutDatabase.Agent(0).SetDatabaseScripts(Scripts());
            Assert.Empty(Layers(withoutDatabase));

            await using var platform = WithDatabase();
            platform.Agent(1).SetDatabaseScripts(Scripts());
            Assert.Empty(Layers(platform));

            // Two calls on the first server's agent still leave a single running layer.
            platform.Agent(0).SetDatabaseScripts(Scripts());
            platform.Agent(0).SetDatabaseScripts(Scripts());
            Assert.Single(Layers(platform));
        }

        [Fact]
        public async Task AbsentDatabaseIsCreatedAtTheLastUpgradesTarget()
        {
            await using var platform = WithDatabase();

            // The upgrades are given out of source order. The absent database is created at 5, the
            // end of 1→2→5, with only the creation script run.
            platform.Agent().SetDatabaseScripts(Scripts((2, 5), (1, 2)));

            var database = DatabaseServer.Find("sql", DatabaseName(platform));
            Assert.Equal(5, database.Version);
            Assert.Equal(new[] { "CREATE TABLE Items (Id int)" }, database.Scripts);
        }

        [Fact]
        public async Task OlderDatabaseIsUpgradedInSourceOrder()
        {
            await using var platform = WithDatabase();
            var database = DatabaseServer.Create("sql", DatabaseName(platform));
            database.Version = 1;

            // The version-1 database gets 1→2 and then 2→5, although 2→5 comes first in the list.
            // In list order, DatabaseStateMachine.Start would skip 2→5 at version 1 and stop at 2,
            // so the layer must hand the upgrades over sorted by source.
            platform.Agent().SetDatabaseScripts(Scripts((2, 5), (1, 2)));

            Assert.Equal(5, database.Version);
            Assert.Equal(new[] { "UPGRADE 1-2", "UPGRADE 2-5" }, database.Scripts);
        }

        [Fact]
        public async Task DatabaseStatesReachTheAgentAsThePluginDatabaseDiagnostic()
        {
            await using var platform = WithDatabase();
            var diagnostics = new List<Result?>();
            // Records only the PluginDatabase context. A null item stands for a cleared
            // diagnostic.
            platform.Plugin.HealthComponent.DiagnosticChanged += (agentId, context, item) =>
            {
                if (context == "PluginDatabase")
                {
                    diagnostics.Add(item?.Result);
                }
            };

            platform.Agent().SetDatabaseScripts(Scripts());

            // Starting, Creating, then Connected (Success: the diagnostic is cleared).
            Assert.Equal(new Result?[] { Result.Warning, Result.Warning, null }, diagnostics);

            var layer = Assert.Single(Layers(platform));
            var seen = new List<(DatabaseState, string, Result?)>();
            // The handler reads the folder and the diagnostic as each state arrives, so both must
            // already match that state. While backing up or restoring they hold the folder and a
            // Warning. Once Connected again they are empty and cleared.
            layer.DatabaseStateChanged += (sender, e) => seen.Add((e.State, layer.BackupRestoreFolder, platform.Diagnostic("PluginDatabase")?.Result));
            layer.Backup("/backups");
            layer.Restore("/restore");

            Assert.Equal(new (DatabaseState, string, Result?)[]
            {
                (DatabaseState.BackingUp, "/backups", Result.Warning),
                (DatabaseState.Connected, "", null),
                (DatabaseState.Restoring, "/restore", Result.Warning),
                (DatabaseState.Connected, "", null),
            }, seen);
        }
    }
}
