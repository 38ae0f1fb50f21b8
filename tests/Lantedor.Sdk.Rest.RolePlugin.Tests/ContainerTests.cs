/*
 * Checks the plug-in container that a TestPlatform built with externalPlugin: false starts for the
 * role. The tests cover which type it loads, what it passes to StartPluginAsync, the alarm when no
 * plug-in starts, and how a restart request or the loss of the parent agent tears it down.
 * RecordingPlugin is the loaded type, and it records its arguments in a static map keyed by role
 * id that the tests poll. WithPlugin registers a descriptor naming a type under the role's sub
 * type. ContainerRuns tells whether a proxy to the container's service domain can be made on the
 * first server.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Lantedor.ServiceModel;
using Lantedor.ServiceModel.GSpot;
using Lantedor.Synergis.Common.Enumerations;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities;
using Lantedor.Synergis.Common.Interfaces.Services;
using Lantedor.Synergis.Routables.Actions.Diagnostic;
using Xunit;

namespace Lantedor.Sdk.Rest.RolePlugin.Tests
{
    /// <summary>A REST plug-in that records how the container started it.</summary>
    public sealed class RecordingPlugin
    {
        /// <summary>
        /// Static, so it is shared by every test. Keying by role id lets each test find only the
        /// plug-in its own role started.
        /// </summary>
        public static readonly ConcurrentDictionary<Guid, RecordingPlugin> Started = new();

        public event EventHandler RequestRestart;

        public object[] Arguments { get; private set; }

        /// <summary>
        /// The argument order here is the order that ReadyAgentStartsThePluginNamedByTheSubType
        /// reads back by index.
        /// </summary>
        public Task StartPluginAsync(Guid roleId, Guid serverId, string restUrl, string token, string certThumbprint)
        {
            Arguments = new object[] { roleId, serverId, restUrl, token, certThumbprint };
            Started[roleId] = this;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Raises RequestRestart the way the plug-in would, to drive the container's restart path.
        /// </summary>
        public void Restart() => RequestRestart?.Invoke(this, EventArgs.Empty);
    }

    public class ContainerTests
    {
        private static TestPlatform WithPlugin(Type pluginType)
        {
            // The descriptor ties the role's sub type to the assembly and full type name that the
            // container loads. The platform is returned unloaded, so the caller registers first
            // and loads after.
            var platform = new TestPlatform(externalPlugin: false);
            platform.Registry.Descriptors.Add(new RestRoleDescriptor
            {
                PluginGuid = platform.Role.RoleSubType,
                PluginAssemblyLocation = pluginType.Assembly.Location,
                PluginTypeFullName = pluginType.FullName
            });
            return platform;
        }

        private static async Task<RecordingPlugin> StartedAsync(TestPlatform platform)
        {
            // Polls, since the plug-in is started asynchronously once the role loads.
            await TestPlatform.WaitUntilAsync(() => RecordingPlugin.Started.ContainsKey(platform.Role.EntityGuid));
            return RecordingPlugin.Started[platform.Role.EntityGuid];
        }

        /// <summary>
        /// A non-null proxy for the domain named RestRolePluginContainer_ plus the role id on the
        /// first server means the container is up.
        /// </summary>
        private static bool ContainerRuns(TestPlatform platform) =>
            ServicePortal.CreateServiceDomainProxy(GSpotProtocol.CreateUri(platform.Servers[0].EntityGuid, "RestRolePluginContainer_" + platform.Role.EntityGuid)) != null;

        [Fact]
        public async Task ReadyAgentStartsThePluginNamedByTheSubType()
        {
            await using var platform = WithPlugin(typeof(RecordingPlugin)).Load();

            var plugin = await StartedAsync(platform);

            var agent = platform.Agent();
            Assert.Equal(platform.Role.EntityGuid, plugin.Arguments[0]);
            Assert.Equal(platform.Servers[0].EntityGuid, plugin.Arguments[1]);
            Assert.Equal(agent.RestUrl, plugin.Arguments[2]);
            // The token is "Token " followed by at least 20 characters.
            Assert.Matches("^Token .{20,}$", (string)plugin.Arguments[3]);
            Assert.Equal(TestPlatform.Certificate.Thumbprint, plugin.Arguments[4]);
            // A successful start leaves no PluginContainerStatus diagnostic and no alarm on
            // Create.
            Assert.Null(platform.Diagnostic("PluginContainerStatus"));
            Assert.NotEqual(Result.Alarm, platform.Diagnostic("Create").Result);
        }

        /// <summary>
        /// null registers no descriptor at all. ContainerTests is a loadable type with no
        /// StartPluginAsync. Both cases must end in an Alarm on Create.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData(typeof(ContainerTests))]
        public async Task PluginThatCannotStartRaisesTheAlarm(Type pluginType)
        {
            await using var platform = pluginType == null ? new TestPlatform(externalPlugin: false) : WithPlugin(pluginType);
            platform.Load();

            // x is null while no Create diagnostic exists, hence the null-conditional.
            var diagnostic = await platform.WaitForDiagnosticAsync("Create", x => x?.Result == Result.Alarm);

            Assert.Equal(Result.Alarm, diagnostic?.Result);
        }

        [Fact]
        public async Task PluginRestartDestroysTheContainerAndThenTheAgent()
        {
            await using var platform = WithPlugin(typeof(RecordingPlugin)).Load();
            var plugin = await StartedAsync(platform);
            var agent = platform.Agent();
            // Only ownApplication has the agent's proxy as master. The other, mastered by a random
            // id, must keep running with its user.
            var ownApplication = platform.Directory.Add(new BOApplication("own") { LoggedUser = Guid.NewGuid() });
            var otherApplication = platform.Directory.Add(new BOApplication("other") { LoggedUser = Guid.NewGuid() });
            ownApplication.Owners.MasterApplication = agent.ProxyId;
            otherApplication.Owners.MasterApplication = Guid.NewGuid();
            ownApplication.SetRunningState(DateTime.UtcNow, RunningState.Running);
            otherApplication.SetRunningState(DateTime.UtcNow, RunningState.Running);
            platform.Role.OwnedEntities.AddRange(new[] { ownApplication.EntityGuid, otherApplication.EntityGuid });

            // The test waits for the agent's disposal, then checks three things: the container is
            // gone, PluginContainerStatus shows a Warning, and only the agent's application was
            // reset.
            plugin.Restart();
            await TestPlatform.WaitUntilAsync(() => agent.IsDisposed);

            Assert.False(ContainerRuns(platform));
            Assert.True(agent.IsDisposed);
            Assert.Equal(Result.Warning, platform.Diagnostic("PluginContainerStatus")?.Result);
            Assert.Equal((RunningState.NotRunning, Guid.Empty), (ownApplication.RunningState, ownApplication.LoggedUser));
            Assert.Equal(RunningState.Running, otherApplication.RunningState);
            Assert.NotEqual(Guid.Empty, otherApplication.LoggedUser);
        }

        [Fact]
        public async Task LossOfTheParentAgentDestroysTheContainer()
        {
            await using var platform = WithPlugin(typeof(RecordingPlugin)).Load();
            await StartedAsync(platform);
            Assert.True(ContainerRuns(platform));

            var agent = platform.Agent();
            // Destroys the agent's service domain through the first server's service host, as when
            // the parent agent is lost. The container then goes away by itself, hence the wait.
            await ServicePortal.CreateServiceHostProxy(GSpotProtocol.CreateUri(platform.Servers[0].EntityGuid.ToString()))
                .DestroyServiceDomainAsync(agent.ServiceDomain.ServiceDomainId);
            await TestPlatform.WaitUntilAsync(() => !ContainerRuns(platform));

            Assert.False(ContainerRuns(platform));
        }
    }
}
