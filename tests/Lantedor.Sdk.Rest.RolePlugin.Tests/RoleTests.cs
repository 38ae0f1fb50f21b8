/*
 * Tests the REST role plugin against the in-memory platform that TestPlatform builds. A test
 * usually edits the role's specific XML, calls Load, then drives agent callbacks or plugin
 * methods. It then checks running states, the URL entries left in the role configuration,
 * diagnostics and stream slots. Agent(n) only works after Load. Edits made on an update thread are
 * only seen after Flush.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Lantedor.Sdk.Rest.Client.Role;
using Lantedor.ServiceModel;
using Lantedor.ServiceModel.GSpot;
using Lantedor.Synergis.Common.Enumerations;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities;
using Lantedor.Synergis.Routables.Actions.Diagnostic;
using Xunit;

namespace Lantedor.Sdk.Rest.RolePlugin.Tests
{
    public class RoleTests
    {
        /// <summary>
        /// Adds a URL entry for serverId that points at port 1 and returns the whole configuration
        /// serialized again. The caller must store the result in SpecificXml, because the config
        /// passed in is a fresh parse that nothing else reads. An entry still pointing at port 1
        /// after Load is one the agent did not rewrite.
        /// </summary>
        private static string WithUrl(RestRoleConfig config, Guid serverId, string path)
        {
            config.Urls.Add(new RestRoleConfig.AgentUrl(serverId, path, "http://localhost:1/" + path + "/"));
            return config.ToString();
        }

        [Fact]
        public async Task LoadMarksOwnedIpDriversStartPendingAndDropsUrlsOfFormerServers()
        {
            await using var platform = new TestPlatform();
            var ipDriver = platform.Directory.Add(new BOEntity(EntityType.IPDriver, "driver"));
            var application = platform.Directory.Add(new BOApplication("application"));
            // Both entities are owned, but only the IP driver is expected to become StartPending;
            // the application stays NotRunning.
            platform.Role.OwnedEntities.AddRange(new[] { ipDriver.EntityGuid, application.EntityGuid });
            // The entry belongs to a random server id that is not one of the role servers, so Load
            // is expected to drop it.
            platform.Role.SpecificXml = WithUrl(platform.Config, Guid.NewGuid(), "former");

            platform.Load();

            Assert.Equal(RunningState.StartPending, ipDriver.RunningState);
            Assert.Equal(RunningState.NotRunning, application.RunningState);
            Assert.Equal(new[] { platform.Servers[0].EntityGuid }, platform.Config.Urls.Select(x => x.ServerId));

            // A later change of the specific properties is cleaned up in the same way.
            platform.Plugin.SharedProxy.EntityManager.QueueAndWaitUpdateWorkItem(() =>
            {
                platform.Role.SpecificXml = WithUrl(platform.Config, Guid.NewGuid(), "another");
                platform.Plugin.SharedProxy.EntityManager.SafeUpdateDS();
            });
            // Waits until the shared proxy and the agent proxies have run what the edit queued,
            // before the URLs are read back.
            platform.Flush();
            Assert.Equal(new[] { platform.Servers[0].EntityGuid }, platform.Config.Urls.Select(x => x.ServerId));
        }

        [Fact]
        public async Task AgentStartsItsRestServiceOnTheConfiguredPathAndReplacesItsUrlEntry()
        {
            await using var platform = new TestPlatform();
            platform.Role.SpecificXml = WithUrl(platform.Config, platform.Servers[0].EntityGuid, "configured");

            platform.Load();

            var agent = platform.Agent();
            // The URL is built from localhost, the server's WebPort 8080 and the configured path,
            // replacing the port-1 address that WithUrl wrote. The certificate is the one
            // referenced by the server's ServerCertificate id.
            Assert.Equal("http://localhost:8080/configured/", agent.RestUrl);
            Assert.Same(TestPlatform.Certificate, agent.RestService.Certificate);
            var url = Assert.Single(platform.Config.Urls);
            Assert.Equal(("configured", "http://localhost:8080/configured/"), (url.ApplicationPath, url.RestUrl));
            // ExternalPlugin: no plug-in container.
            Assert.Null(ServicePortal.CreateServiceDomainProxy(GSpotProtocol.CreateUri(platform.Servers[0].EntityGuid, "RestRolePluginContainer_" + platform.Role.EntityGuid)));
        }

        [Fact]
        public async Task AgentWithoutConfiguredPathGetsAFreshOne()
        {
            await using var platform = new TestPlatform().Load();

            var path = platform.Agent().ApplicationPath;
            // With no entry for its server, the agent picks a path of 32 lowercase hex digits and
            // records it as the only URL entry.
            Assert.Matches("^[0-9a-f]{32}$", path);
            Assert.Equal(path, Assert.Single(platform.Config.Urls).ApplicationPath);
        }

        [Fact]
        public async Task AgentThatCannotStartItsRestServiceRaisesTheAlarm()
        {
            // Without a certificate, each server's ServerCertificate is Guid.Empty. Create is then
            // an Alarm, not the Warning seen while the agent waits for its streamer.
            await using var platform = new TestPlatform(certificate: false).Load();

            Assert.Equal(Result.Alarm, platform.Diagnostic("Create").Result);
            Assert.Equal(RunningState.Error, platform.Role.RunningState);
        }

        [Fact]
        public async Task RoleRunsOnlyWhileAllAgentsAreReadyAndNoDiagnosticIsOff()
        {
            await using var platform = new TestPlatform().Load();
            var agent = platform.Agent();

            // The REST service is stopped until its streamer connects.
            Assert.Equal(Result.Warning, platform.Diagnostic("Create").Result);
            Assert.Equal(RunningState.Error, platform.Role.RunningState);

            agent.OnStreamerConnected(true);
            Assert.Equal(RunningState.Running, platform.Role.RunningState);

            // A raised agent diagnostic puts the role in Error and appears as a Warning item in
            // DiagnoseAsync. Clearing the same context restores Running and removes the item.
            agent.OnNewDiagnostic("Camera", true, "lost", "");
            Assert.Equal(RunningState.Error, platform.Role.RunningState);
            var response = await platform.Plugin.DiagnoseAsync();
            Assert.Contains(response.LogItems, x => x.Context == "Camera" && x.Result == Result.Warning);

            agent.OnNewDiagnostic("Camera", false, "", "");
            Assert.Equal(RunningState.Running, platform.Role.RunningState);
            Assert.DoesNotContain((await platform.Plugin.DiagnoseAsync()).LogItems, x => x.Context == "Camera");
        }

        [Fact]
        public async Task AgentTakenDownStopsItsRestServiceAndLosesItsSlots()
        {
            await using var platform = new TestPlatform().Load();
            var agent = platform.Agent();
            agent.OnStreamerConnected(true);
            Assert.True(agent.ReserveSlot("streams", "a", 0));
            // Kept before the agent goes down, because agent.RestService is null afterwards.
            var restService = agent.RestService;

            platform.Plugin.TakeAgentDown(platform.Servers[0].EntityGuid);

            Assert.False(restService.IsRunning);
            Assert.Null(agent.RestService);
            // The agent is back where it was before its streamer connected: no slots, a Create
            // warning and the role in Error.
            Assert.Equal(0, await platform.Plugin.GetSlotCount("streams"));
            Assert.Equal(Result.Warning, platform.Diagnostic("Create").Result);
            Assert.Equal(RunningState.Error, platform.Role.RunningState);
        }

        [Fact]
        public async Task LostAgentLosesItsSlots()
        {
            await using var platform = new TestPlatform(servers: 2).Load();
            Assert.True(platform.Agent(0).ReserveSlot("streams", "a", 0));
            Assert.True(platform.Agent(1).ReserveSlot("streams", "b", 0));

            // Of the two reserved slots, only server 0's goes, leaving one.
            platform.Plugin.TakeAgentDown(platform.Servers[0].EntityGuid, agentLost: true);

            Assert.Equal(1, await platform.Plugin.GetSlotCount("streams"));
        }

        [Fact]
        public async Task AgentMapGivesEachAgentsProxyId()
        {
            await using var platform = new TestPlatform(servers: 2).Load();

            var map = platform.Agent(1).GetRoleAgentApplication();

            Assert.Equal(2, map.Count);
            // The map from agent 1 has one entry per server, keyed by that agent's ProxyId, with
            // the server's id as its value.
            Assert.All(platform.Servers, x => Assert.Equal(x.EntityGuid, map[platform.Agent(platform.Servers.IndexOf(x)).ProxyId]));
        }
    }
}
