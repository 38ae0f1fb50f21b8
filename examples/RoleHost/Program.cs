// The start: plays the platform's part. It makes the directory (one server, one REST role with a
// stale URL entry and an owned IP driver), registers the plug-in's descriptor, loads
// RestRolePlugin, waits until the plug-in has started, prints the role's running state,
// diagnostics and SpecificXml, and unloads the role on Enter or end of input.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Lantedor.Directory.Proxy;
using Lantedor.Sdk.Rest.Client.Role;
using Lantedor.Sdk.Rest.RolePlugin;
using Lantedor.ServiceModel;
using Lantedor.ServiceModel.GSpot;
using Lantedor.Synergis.Common.Enumerations;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities;
using Lantedor.Synergis.Common.Interfaces.Services;
using Lantedor.Synergis.Routables.Actions.Diagnostic;

string pluginAssembly = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(AppContext.BaseDirectory, "RestPluginStandIn.dll");
string pluginType = args.Length > 1 ? args[1] : "RestPluginStandIn.StandInRestPlugin";

var directory = new EntityDirectory();
using var rsa = RSA.Create(2048);
var certificate = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var server = directory.Add(new BOServer("Server1") { WebPort = 8080, SecureWebPort = 8443, ServerCertificate = directory.AddCertificate(certificate) });

var pluginGuid = Guid.NewGuid();
var role = directory.Add(new BORole("REST role") { CurrentServer = server.EntityGuid, RoleSubType = pluginGuid });
role.RoleServers[server.EntityGuid] = 0;
role.SetDatabaseConfiguration(new DatabaseConfiguration("localhost", "RestRolePlugin"));
var staleConfig = new RestRoleConfig { SupportDatabase = true };
staleConfig.Urls.Add(new RestRoleConfig.AgentUrl(Guid.NewGuid(), "stale", "http://localhost:1/stale/"));
role.SpecificXml = staleConfig.ToString();
var ipDriver = directory.Add(new BOEntity(EntityType.IPDriver, "IP driver"));
role.OwnedEntities.Add(ipDriver.EntityGuid);

var registry = new RestPluginRegistry();
registry.Descriptors.Add(new RestRoleDescriptor { PluginGuid = pluginGuid, Name = pluginType, PluginAssemblyLocation = pluginAssembly, PluginTypeFullName = pluginType });
ServicePortal.RegisterService(GSpotProtocol.CreateUri(server.EntityGuid, "InterfaceDomain") + "/RestService", registry);

var plugin = new RestRolePlugin();
var started = new TaskCompletionSource();
plugin.HealthComponent.DiagnosticChanged += (agentId, context, item) =>
{
    // The container clears its status once the plug-in has started; an alarm tells it failed.
    if ((context == "PluginContainerStatus" && item == null) || item?.Result == Result.Alarm)
    {
        started.TrySetResult();
    }
};
plugin.LoadRole(directory, role.EntityGuid);
if (await Task.WhenAny(started.Task, Task.Delay(TimeSpan.FromSeconds(30))) != started.Task)
{
    Console.WriteLine("The plug-in did not start within 30 seconds.");
}

Console.WriteLine($"Role running state: {role.RunningState}");
Console.WriteLine($"IP driver running state: {ipDriver.RunningState}");
Console.WriteLine("Diagnostics:");
foreach (var item in (await plugin.DiagnoseAsync()).LogItems)
{
    Console.WriteLine($"  {item.Context}: {item.Result} {item.Message}");
}

Console.WriteLine("SpecificXml:");
Console.WriteLine(role.SpecificXml);
Console.WriteLine("Press Enter to unload the role.");
Console.ReadLine();
await plugin.UnloadRoleAsync();
Console.WriteLine("Role unloaded.");
