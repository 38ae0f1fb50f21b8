// Stand-in for the platform's REST SDK: the role's XML configuration, the REST web API that the
// agent starts (in-process, no HTTP server), its HTTP client and streamer, the agent's callback
// interface, the licence enums and converters and the platform's registry of installed REST
// plug-ins. Not the SDK's code; only what the plug-in and the example call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lantedor.Sdk.Rest.Interface.Enumerations;
using Lantedor.Sdk.Rest.Interface.Roles;
using Lantedor.Sdk.Rest.Role.Proxy.Entities.Roles.ApiPluginRole;
using Lantedor.ServiceModel.Publishing;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy;
using Newtonsoft.Json.Linq;

namespace Lantedor.Sdk.Rest.Client.Role
{
    /// <summary>The role's SpecificXml: the agents' URLs and the plug-in's settings.</summary>
    public class RestRoleConfig
    {
        public List<AgentUrl> Urls { get; set; } = new();
        public bool ExternalPlugin { get; set; }
        public bool SupportDatabase { get; set; }
        public string ConfigToolData { get; set; }
        public string ConfigToolHtml { get; set; }
        public Guid ConfigToolHtmlZip { get; set; }

        /// <summary>Reads the XML; an empty text gives the defaults.</summary>
        public static RestRoleConfig Load(string xml)
        {
            var config = new RestRoleConfig();
            if (string.IsNullOrWhiteSpace(xml))
            {
                return config;
            }

            var root = XElement.Parse(xml);
            config.Urls = root.Elements("Url")
                .Select(x => new AgentUrl((Guid)x.Attribute("ServerId"), (string)x.Attribute("ApplicationPath"), (string)x.Attribute("RestUrl")))
                .ToList();
            config.ExternalPlugin = (bool?)root.Element("ExternalPlugin") ?? false;
            config.SupportDatabase = (bool?)root.Element("SupportDatabase") ?? false;
            config.ConfigToolData = (string)root.Element("ConfigToolData");
            config.ConfigToolHtml = (string)root.Element("ConfigToolHtml");
            config.ConfigToolHtmlZip = (Guid?)root.Element("ConfigToolHtmlZip") ?? Guid.Empty;
            return config;
        }

        public override string ToString()
        {
            var root = new XElement("RestRoleConfig",
                Urls.Select(x => new XElement("Url",
                    new XAttribute("ServerId", x.ServerId),
                    new XAttribute("ApplicationPath", x.ApplicationPath ?? string.Empty),
                    new XAttribute("RestUrl", x.RestUrl ?? string.Empty))),
                new XElement("ExternalPlugin", ExternalPlugin),
                new XElement("SupportDatabase", SupportDatabase),
                ConfigToolData == null ? null : new XElement("ConfigToolData", ConfigToolData),
                ConfigToolHtml == null ? null : new XElement("ConfigToolHtml", ConfigToolHtml),
                new XElement("ConfigToolHtmlZip", ConfigToolHtmlZip));
            return root.ToString();
        }

        public class AgentUrl
        {
            public AgentUrl(Guid serverId, string applicationPath, string restUrl)
            {
                ServerId = serverId;
                ApplicationPath = applicationPath;
                RestUrl = restUrl;
            }

            public Guid ServerId { get; }
            public string ApplicationPath { get; }
            public string RestUrl { get; }
        }
    }
}

namespace Lantedor.Sdk.Rest.Role
{
    /// <summary>
    /// The REST web API of a role agent (or of the configuration tool): it keeps its arguments, gives
    /// its URL and, while it runs, can be found there by a streamer, whose connection it tells its callback.
    /// </summary>
    public class RestService
    {
        private static readonly ConcurrentDictionary<string, RestService> s_running = new();
        private IRestServiceCallback m_callback;
        private int m_port;
        private int m_securePort;
        private string m_applicationPath;

        public string LocalToken { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        public X509Certificate2 Certificate { get; private set; }
        public bool IsRunning { get; private set; }

        /// <summary>Starts the API under the application path; a server web service needs the server's certificate.</summary>
        public Task InitializeProxyWrapperAsync(string restNamespace, IRestServiceCallback callback, IDatastoreProxy proxy, string applicationPath,
            bool isServerWebService, Guid roleId = default, int port = 0, int securePort = 0, X509Certificate2 certificate = null, ServiceDomain serviceDomain = null)
        {
            if (isServerWebService && certificate == null)
            {
                throw new ArgumentNullException(nameof(certificate), "The server has no certificate for its web service.");
            }

            Certificate = certificate;
            m_applicationPath = applicationPath;
            m_port = port;
            m_securePort = securePort;
            m_callback = callback;
            IsRunning = true;
            s_running[GetUrl(false)] = this;
            return Task.CompletedTask;
        }

        /// <summary>The API running at the URL, or null.</summary>
        internal static RestService Find(string url) => s_running.TryGetValue(url, out var service) ? service : null;

        internal void OnStreamerConnected() => m_callback?.OnStreamerConnected(true);

        public string GetUrl(bool secure) => $"{(secure ? "https" : "http")}://localhost:{(secure ? m_securePort : m_port)}/{m_applicationPath}/";

        public Task DisposeAsync()
        {
            s_running.TryRemove(KeyValuePair.Create(GetUrl(false), this));
            IsRunning = false;
            return Task.CompletedTask;
        }
    }
}

namespace Lantedor.Sdk.Rest.Role.Proxy.Entities.Roles.ApiPluginRole
{
    public sealed class DatabaseScriptsParam
    {
        public string CreationScript { get; set; } = string.Empty;
        public int ExpectedVersion { get; set; } = 1;
        public List<UpgradeScriptParam> UpgradeItems { get; set; } = new();
    }

    public sealed class UpgradeScriptParam
    {
        public int SourceVersion { get; set; }
        public int TargetVersion { get; set; }
        public string UpgradeScript { get; set; } = string.Empty;
    }
}

namespace Lantedor.Sdk.Rest.Interface.Enumerations
{
    public enum ApiLicenseItem { Connection, Device, User }

    public enum ApiLicenseRequestError { Success, LicenseUnavailable }
}

namespace Lantedor.Sdk.Rest.Interface.Helpers
{
    using Lantedor.Platform.Interfaces.License;

    public static class LicenseItemConverter
    {
        /// <summary>The platform's licence item of the same name.</summary>
        public static string ConvertToInternal(ApiLicenseItem item) => item.ToString();
    }
}

namespace Lantedor.Sdk.Rest.Interface.Roles
{
    /// <summary>What the REST web API calls back on the role agent.</summary>
    public interface IRestServiceCallback
    {
        void SetDatabaseScripts(DatabaseScriptsParam scripts);
        void OnNewDiagnostic(string context, bool warning, string message, string details);
        void OnStreamerConnected(bool connected);
        Dictionary<Guid, Guid> GetRoleAgentApplication();
        ApiLicenseRequestError ModifyLicense(ApiLicenseItem item, int count, string tag);
        bool ReserveSlot(string groupId, string slotId, int maxAllowed);
        void FreeSlot(string groupId, string slotId);
        void FreeAllSlot();
        int GetSlotCount(string groupId);
        void StartOpenIdServer(string applicationPath, int port);
    }
}

namespace Lantedor.Sdk.Rest.Client.Connection
{
    using Lantedor.Sdk.Rest.Client.Helpers;
    using Lantedor.Sdk.Rest.Role;

    public sealed class RestResponse
    {
        public RestResponse(int statusCode, string body)
        {
            StatusCode = statusCode;
            Body = body;
        }

        public int StatusCode { get; }
        public string Body { get; }
    }

    /// <summary>HTTP client of the REST web API, sending the token with each request, and its streamer.</summary>
    public sealed class RestConnection
    {
        private readonly HttpClient m_client;

        public enum StreamerType { None, SignalR }

        public RestConnection(string restUrl, string token, StreamerType streamerType = StreamerType.SignalR)
        {
            m_client = new HttpClient { BaseAddress = new Uri(restUrl) };
            m_client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", token);
        }

        /// <summary>Raised with the id, type and flags of an entity that the streamer reports changed.</summary>
        public event Action<Guid, string, uint> EntityInvalidated;

        public async Task<RestResponse> ExecuteRequestAsync(string url, string verb, string body = null)
        {
            using var request = new HttpRequestMessage(new HttpMethod(verb), url);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }

            using var response = await m_client.SendAsync(request);
            return new RestResponse((int)response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        /// <summary>Connects the streamer to the API running at the URL, which tells its callback; no entity is ever reported.</summary>
        public Task StartStreamerAsync()
        {
            string restUrl = m_client.BaseAddress.OriginalString;
            var service = RestService.Find(restUrl);
            if (service == null)
            {
                return Task.FromException(new HttpRequestException($"No REST web API runs at {restUrl}."));
            }

            service.OnStreamerConnected();
            return Task.CompletedTask;
        }

        public Task SetStreamerFilterAsync(EventFilter filter) => Task.CompletedTask;
    }
}

namespace Lantedor.Sdk.Rest.Client.Helpers
{
    using Lantedor.Sdk.Rest.Client.Connection;

    public sealed class EventFilter
    {
        public List<Guid> Entities { get; } = new();

        public JObject ToJObject() => new(new JProperty("Entities", new JArray(Entities.Select(x => x.ToString()))));

        public static EventFilter FromJObject(JObject json)
        {
            var filter = new EventFilter();
            filter.Entities.AddRange((json["Entities"] as JArray ?? new JArray()).Select(x => Guid.Parse((string)x)));
            return filter;
        }
    }

    public static class RestHelpers
    {
        /// <summary>Reads a field of the JSON body ("Rsp" wraps it when present).</summary>
        public static T GetFieldFromResponse<T>(this RestResponse response, string field)
        {
            var json = JObject.Parse(response.Body);
            var token = json["Rsp"] as JObject ?? json;
            return token[field] is { } value ? value.ToObject<T>() : default;
        }

        public static async void FireAndForget(this Task task)
        {
            try
            {
                await task;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
    }
}

namespace Lantedor.Synergis.Common.Interfaces.Services
{
    public sealed class RestRoleDescriptor
    {
        public Guid PluginGuid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Supports64Bits { get; set; }
        public string ServiceDomain { get; set; }
        public string SpecificDefaultConfig { get; set; }
        public List<string> Capabilities { get; set; } = new();
        public Bitmap SmallImage { get; set; }
        public Bitmap LargeImage { get; set; }
        public string PluginAssemblyLocation { get; set; }
        public string PluginTypeFullName { get; set; }
    }

    public interface IRestService
    {
        RestRoleDescriptor GetPluginDescriptor(Guid pluginGuid);

        List<RestRoleDescriptor> GetPluginDescriptorList();
    }

    /// <summary>The platform's registry of the installed REST plug-ins.</summary>
    public sealed class RestPluginRegistry : IRestService
    {
        public List<RestRoleDescriptor> Descriptors { get; } = new();

        public RestRoleDescriptor GetPluginDescriptor(Guid pluginGuid) => Descriptors.FirstOrDefault(x => x.PluginGuid == pluginGuid);

        public List<RestRoleDescriptor> GetPluginDescriptorList() => Descriptors.ToList();
    }
}
