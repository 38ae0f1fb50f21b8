/*
 * Builds an in-memory directory with the requested number of servers and one REST role, and loads
 * RestRolePlugin for it. Server i gets web ports 8080+i and 8443+i, optionally the shared
 * certificate, and Registry as its REST service. The role runs on every server, with Servers[0] as
 * its current server. Load hands the role to the plugin and then Flush drains the update threads.
 * DisposeAsync unloads the role unless the plugin is already disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Lantedor.Directory.Proxy;
using Lantedor.RoleManagement.Services;
using Lantedor.Sdk.Rest.Client.Role;
using Lantedor.ServiceModel;
using Lantedor.ServiceModel.GSpot;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities;
using Lantedor.Synergis.Common.Interfaces.Services;
using Lantedor.Synergis.Routables.Actions.Diagnostic;

namespace Lantedor.Sdk.Rest.RolePlugin.Tests
{
    /// <summary>Plays the platform: a directory with servers and a REST role, and RestRolePlugin loaded for it.</summary>
    internal sealed class TestPlatform : IAsyncDisposable
    {
        /// <summary>
        /// A single self-signed certificate shared by every instance, valid from one day before
        /// creation until a year after.
        /// </summary>
        public static readonly X509Certificate2 Certificate = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

        public readonly EntityDirectory Directory = new();
        public readonly List<BOServer> Servers = new();
        public readonly BORole Role;
        public readonly RestRolePlugin Plugin = new();
        public readonly RestPluginRegistry Registry = new();

        public TestPlatform(int servers = 1, bool certificate = true, bool externalPlugin = true)
        {
            // Guid.Empty stands for a server without a certificate; the role test relies on this
            // to make the REST service fail.
            Guid certificateId = certificate ? Directory.AddCertificate(Certificate) : Guid.Empty;
            for (int i = 0; i < servers; i++)
            {
                Servers.Add(Directory.Add(new BOServer("Server" + i) { WebPort = 8080 + i, SecureWebPort = 8443 + i, ServerCertificate = certificateId }));
                ServicePortal.RegisterService(GSpotProtocol.CreateUri(Servers[i].EntityGuid, "InterfaceDomain") + "/RestService", Registry);
            }

            Role = Directory.Add(new BORole("REST role") { CurrentServer = Servers[0].EntityGuid, RoleSubType = Guid.NewGuid() });
            Servers.ForEach(x => Role.RoleServers[x.EntityGuid] = 0);
            Role.SpecificXml = new RestRoleConfig { ExternalPlugin = externalPlugin }.ToString();
        }

        /// <summary>
        /// Parses SpecificXml again on each read, so edits to the result only take effect once
        /// serialized back into Role.SpecificXml.
        /// </summary>
        public RestRoleConfig Config => RestRoleConfig.Load(Role.SpecificXml);

        /// <summary>
        /// Only valid after Load, once the plugin holds an agent for that server.
        /// </summary>
        public RestRoleAgentPlugin Agent(int server = 0) => (RestRoleAgentPlugin)Plugin.GetAgent(Servers[server].EntityGuid).AgentService;

        public TestPlatform Load()
        {
            Plugin.LoadRole(Directory, Role.EntityGuid);
            Flush();
            return this;
        }

        /// <summary>Lets every update thread run what was queued, and what that queued in turn.</summary>
        public void Flush()
        {
            // The list is taken once: the shared proxy, plus the main proxy of each agent that has
            // one.
            var proxies = new List<IDatastoreProxy> { Plugin.SharedProxy };
            proxies.AddRange(Plugin.Agents.Select(x => ((RestRoleAgentPlugin)x.AgentService).MainProxy).Where(x => x != null));
            // Each round queues an empty item on every proxy and waits for it. Work queued by the
            // previous round therefore runs first, so chains up to four steps deep finish.
            for (int i = 0; i < 4; i++)
            {
                proxies.ForEach(x => x.EntityManager.QueueAndWaitUpdateWorkItem(() => { }));
            }
        }

        /// <summary>
        /// Keyed by server id and context; returns null when no such item exists.
        /// </summary>
        public DiagnosticLogItem Diagnostic(string context, int server = 0) =>
            Plugin.HealthComponent.DiagnosticItems.TryGetValue((Servers[server].EntityGuid, context), out var item) ? item : null;

        /// <summary>Waits (five seconds at most) until the condition holds.</summary>
        public static async Task WaitUntilAsync(Func<bool> condition)
        {
            // Polls every 25 ms for at most 200 rounds, about 5 s. It returns quietly on timeout,
            // so callers must check the outcome themselves.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                await Task.Delay(25);
            }
        }

        /// <summary>Waits until the diagnostic of that context meets the condition.</summary>
        public async Task<DiagnosticLogItem> WaitForDiagnosticAsync(string context, Func<DiagnosticLogItem, bool> condition)
        {
            await WaitUntilAsync(() => condition(Diagnostic(context)));
            return Diagnostic(context);
        }

        public async ValueTask DisposeAsync()
        {
            if (!Plugin.IsDisposed)
            {
                await Plugin.UnloadRoleAsync();
            }
        }
    }
}
