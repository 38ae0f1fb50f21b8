// Stand-ins for the platform's licence server (it always refuses), its sign-in services (a new
// random token per request, a plain sign-in web server) and small helpers of the platform's
// libraries (task waits, enum conversion by name, string comparison). Not the platform's code.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Lantedor.Platform.Interfaces.DatastoreProxy.Workflows.Claims;
using Lantedor.ServiceModel.Publishing;

namespace Lantedor.Platform.Interfaces.License
{
    public enum LicenseRequestError { Success, LicenseUnavailable }

    public sealed class LicenseItem
    {
        public LicenseItem(string name) => Name = name;

        public string Name { get; }
    }

    /// <summary>Licence server stand-in: no licence can be had from it.</summary>
    public sealed class LicenseManager
    {
        public LicenseRequestError IncrementLicense(LicenseItem item, int count) => LicenseRequestError.LicenseUnavailable;

        public void DecrementLicense(LicenseItem item, int count)
        {
        }
    }
}

namespace Lantedor.Platform.Interfaces.DatastoreProxy.Workflows.Claims
{
    public sealed class GlobalTokenCacheRequestParameters
    {
    }
}

namespace Lantedor.Platform.Security.Claims
{
    public sealed class WebTokenDescriptor
    {
        public WebTokenDescriptor(List<Guid> audiences)
        {
        }

        public GlobalTokenCacheRequestParameters CreateRequest() => new();
    }
}

namespace Lantedor.RoleManagement.Security
{
    public sealed class AccessTokenResult
    {
        internal AccessTokenResult(string token) => TokenAsString = token;

        public string TokenAsString { get; }
    }

    /// <summary>Sign-in stand-in: a new random token per request.</summary>
    public sealed class SecurityTokenManager
    {
        public Task<AccessTokenResult> GetAccessTokenAsync(GlobalTokenCacheRequestParameters parameters) =>
            Task.FromResult(new AccessTokenResult(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))));
    }
}

namespace Lantedor.Platform.Security.STS.WebServer
{
    public sealed class AuthWebServerConfiguration
    {
        internal AuthWebServerConfiguration(ServiceDomain serviceDomain, string applicationPath, int port)
        {
            ServiceDomain = serviceDomain;
            ApplicationPath = applicationPath;
            Port = port;
        }

        public ServiceDomain ServiceDomain { get; }
        public string ApplicationPath { get; }
        public int Port { get; }
    }

    public interface IAuthWebServer : IDisposable
    {
        Task InitializeAsync();
    }

    /// <summary>Plain sign-in web server stand-in: it only knows whether it runs.</summary>
    public sealed class AuthWebServer : IAuthWebServer
    {
        internal AuthWebServer(AuthWebServerConfiguration configuration) => Configuration = configuration;

        public AuthWebServerConfiguration Configuration { get; }
        public bool IsRunning { get; private set; }

        public Task InitializeAsync()
        {
            IsRunning = true;
            return Task.CompletedTask;
        }

        public void Dispose() => IsRunning = false;
    }

    public static class WebAuthenticationUtilities
    {
        public static Task<AuthWebServerConfiguration> CreateServerConfigurationAsync(ServiceDomain serviceDomain, string applicationPath, X509Certificate2 certificate, int port) =>
            Task.FromResult(new AuthWebServerConfiguration(serviceDomain, applicationPath, port));

        public static IAuthWebServer CreateServer(AuthWebServerConfiguration configuration) => new AuthWebServer(configuration);
    }
}

namespace Lantedor.Threading.Tasks
{
    public interface IRequestCompletion<in T>
    {
        void SetResponse(T response);
    }

    public sealed class RequestCompletion<T> : IRequestCompletion<T>
    {
        private readonly TaskCompletionSource<T> m_source = new();

        public Task<T> Task => m_source.Task;

        public void SetResponse(T response) => m_source.TrySetResult(response);
    }

    public static class TaskExtensions
    {
        public static T GetResultOrRethrow<T>(this Task<T> task) => task.GetAwaiter().GetResult();

        public static void WaitOrRethrow(this Task task) => task.GetAwaiter().GetResult();
    }
}

namespace Lantedor.Reflection
{
    public static class EnumerationConverter
    {
        /// <summary>The REST API's enum value of the same name ("Api" + the platform's enum type name).</summary>
        public static object ConvertToExternal(Enum value)
        {
            var external = typeof(EnumerationConverter).Assembly.GetType("Lantedor.Sdk.Rest.Interface.Enumerations.Api" + value.GetType().Name, true);
            return Enum.Parse(external, value.ToString());
        }
    }
}

namespace Lantedor.Synergis.Common
{
    public static class StringExtensions
    {
        public static bool EqualsIgnoreCase(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }
}

namespace Lantedor.Data
{
    using System.Data.SqlClient;

    /// <summary>Connection parameters of a platform database; the connection is made, not opened.</summary>
    public sealed class SqlConnectionParameters
    {
        public SqlConnectionParameters(SqlConnectionStringBuilder connectionStringParts, SqlCredential credential)
        {
            ConnectionStringParts = connectionStringParts;
            Credential = credential;
        }

        public SqlConnectionStringBuilder ConnectionStringParts { get; }
        public SqlCredential Credential { get; }
        public string ConnectionString => ConnectionStringParts.ConnectionString;

        public SqlConnection CreateConfiguredConnection() => new(ConnectionString, Credential);
    }
}
