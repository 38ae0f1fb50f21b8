/*
 * Checks the callbacks the REST service makes on the role agent. These cover slot reservations
 * counted per group across the agents of two servers, plug-in diagnostics, the release of what the
 * plug-in held when its streamer disconnects, licence requests, and the lifetime of the OpenID
 * server. Each test loads a TestPlatform and drives the RestRoleAgentPlugin that platform.Agent
 * returns. It then reads the results back through the agent, the platform's diagnostics or its
 * directory entities. The await using disposes the platform, and with it the loaded role, at the
 * end of each test.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Lantedor.Platform.Security.STS.WebServer;
using Lantedor.Sdk.Rest.Interface.Enumerations;
using Lantedor.Synergis.Common.Enumerations;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities;
using Lantedor.Synergis.Routables.Actions.Diagnostic;
using Xunit;

namespace Lantedor.Sdk.Rest.RolePlugin.Tests
{
    /// <summary>What the REST service calls back on the agent.</summary>
    public class CallbackTests
    {
        [Fact]
        public async Task SlotsAreHeldPerGroupAcrossTheAgents()
        {
            // servers: 2 gives one agent per server, and the two agents share the role's slot
            // counts.
            await using var platform = new TestPlatform(servers: 2).Load();
            var first = platform.Agent(0);
            var second = platform.Agent(1);

            // The maximum counts the slots of all agents in the group. With "a" on the first agent
            // and "b" on the second the group holds two, so "c" with a maximum of 2 is refused,
            // and so is "a" again.
            Assert.True(first.ReserveSlot("streams", "a", 2));
            Assert.True(second.ReserveSlot("streams", "b", 2));
            Assert.False(first.ReserveSlot("streams", "c", 2));
            Assert.False(first.ReserveSlot("streams", "a", 2));
            // A maximum of 0 or -1 lets the reservation through even with two slots held, so the
            // streams group then holds a, b and c.
            Assert.True(first.ReserveSlot("streams", "c", 0));
            Assert.True(first.ReserveSlot("exports", "x", -1));
            Assert.Equal(3, first.GetSlotCount("streams"));

            // "a" moves to the second agent: the count stays, and the first agent's release leaves it.
            Assert.True(second.ReserveSlot("streams", "a", 0));
            Assert.Equal(3, second.GetSlotCount("streams"));
            // FreeAllSlot drops only the first agent's slots: "c" and "x" go, while "a" and "b",
            // both now on the second agent, stay.
            first.FreeAllSlot();
            Assert.Equal(2, first.GetSlotCount("streams"));
            Assert.Equal(0, first.GetSlotCount("exports"));

            second.FreeSlot("streams", "b");
            // Freeing in a group never used is accepted, and its count stays 0.
            second.FreeSlot("unknown", "b");
            Assert.Equal(1, second.GetSlotCount("streams"));
            Assert.Equal(0, second.GetSlotCount("unknown"));

            // An agent built directly, with no loaded role, refuses even an unlimited reservation
            // and counts nothing.
            var withoutRole = new RestRoleAgentPlugin();
            Assert.False(withoutRole.ReserveSlot("streams", "z", 0));
            Assert.Equal(0, withoutRole.GetSlotCount("streams"));
        }

        [Fact]
        public async Task PluginDiagnosticsCarryTheServerNameOnce()
        {
            await using var platform = new TestPlatform().Load();
            var agent = platform.Agent();

            // true gives a Warning and false a Success, and both prefix the message with the name
            // of the agent's server.
            agent.OnNewDiagnostic("Camera", true, "lost", "details");
            Assert.Equal((Result.Warning, "Server0: lost", "details"), (platform.Diagnostic("Camera").Result, platform.Diagnostic("Camera").Message, platform.Diagnostic("Camera").Details));

            agent.OnNewDiagnostic("Camera", false, "back", "");
            Assert.Equal((Result.Success, "Server0: back"), (platform.Diagnostic("Camera").Result, platform.Diagnostic("Camera").Message));

            // An empty message removes the context's diagnostic, even with true.
            agent.OnNewDiagnostic("Camera", true, "", "");
            Assert.Null(platform.Diagnostic("Camera"));
        }

        [Fact]
        public async Task StreamerDisconnectReleasesWhatThePluginHeld()
        {
            await using var platform = new TestPlatform().Load();
            var agent = platform.Agent();
            // Both applications are owned by the role, running, with a logged user. Only "own"
            // names the agent's proxy as its master application.
            var own = platform.Directory.Add(new BOApplication("own") { LoggedUser = Guid.NewGuid() });
            var other = platform.Directory.Add(new BOApplication("other") { LoggedUser = Guid.NewGuid() });
            own.Owners.MasterApplication = agent.ProxyId;
            own.SetRunningState(DateTime.UtcNow, RunningState.Running);
            other.SetRunningState(DateTime.UtcNow, RunningState.Running);
            platform.Role.OwnedEntities.AddRange(new[] { own.EntityGuid, other.EntityGuid });
            // A connected streamer turns Create to Success. The Camera diagnostic and the slot
            // added after it are what the disconnect must release.
            agent.OnStreamerConnected(true);
            Assert.Equal(Result.Success, platform.Diagnostic("Create").Result);
            agent.OnNewDiagnostic("Camera", true, "lost", "");
            agent.ReserveSlot("streams", "a", 0);

            agent.OnStreamerConnected(false);

            // The disconnect frees the slots, clears the plug-in's diagnostics and turns Create to
            // Warning. It resets only the application whose master is the agent.
            Assert.Equal(0, agent.GetSlotCount("streams"));
            Assert.Null(platform.Diagnostic("Camera"));
            Assert.Equal(Result.Warning, platform.Diagnostic("Create").Result);
            Assert.Equal((RunningState.NotRunning, Guid.Empty), (own.RunningState, own.LoggedUser));
            Assert.Equal(RunningState.Running, other.RunningState);
            Assert.NotEqual(Guid.Empty, other.LoggedUser);
        }

        [Fact]
        public async Task LicencesAreRefusedByTheLicenceServer()
        {
            await using var platform = new TestPlatform().Load();
            var agent = platform.Agent();

            // A request for 2 is refused.
            Assert.Equal(ApiLicenseRequestError.LicenseUnavailable, agent.ModifyLicense(ApiLicenseItem.Device, 2, "cameras"));
            // Nothing is held: asking again goes to the licence server again.
            Assert.Equal(ApiLicenseRequestError.LicenseUnavailable, agent.ModifyLicense(ApiLicenseItem.Device, 1, "CAMERAS"));
            // A negative change and a change of 0 both succeed, although nothing was granted
            // before.
            Assert.Equal(ApiLicenseRequestError.Success, agent.ModifyLicense(ApiLicenseItem.Device, -1, "cameras"));
            Assert.Equal(ApiLicenseRequestError.Success, agent.ModifyLicense(ApiLicenseItem.Device, 0, "cameras"));
        }

        [Fact]
        public async Task OpenIdServerIsStartedReplacedAndStoppedWithTheAgent()
        {
            await using var platform = new TestPlatform().Load();
            var agent = platform.Agent();
            // The server sits in a private field read by reflection, so the instance replaced by
            // the second start can still be checked.
            var field = typeof(RestRoleAgentPlugin).GetField("m_authWebServer", BindingFlags.NonPublic | BindingFlags.Instance);

            agent.StartOpenIdServer("openid", 9443);
            var first = (AuthWebServer)field.GetValue(agent);
            agent.StartOpenIdServer("openid2", 9444);
            var second = (AuthWebServer)field.GetValue(agent);

            // The second start stops the first server and runs a new one with the new path and
            // port, in the agent's service domain.
            Assert.False(first.IsRunning);
            Assert.True(second.IsRunning);
            Assert.Equal(("openid2", 9444), (second.Configuration.ApplicationPath, second.Configuration.Port));
            Assert.Same(agent.ServiceDomain, second.Configuration.ServiceDomain);

            // Unloading the role stops the server with its agent.
            await platform.DisposeAsync();
            // The await using disposes the platform again after this line, so the test relies on a
            // second DisposeAsync doing no harm.
            Assert.False(second.IsRunning);
        }
    }
}
