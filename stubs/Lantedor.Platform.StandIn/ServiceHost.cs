// Stand-in for the platform's service host: an in-process registry of services by URI, with
// service domains, proxies (the instances themselves), loss notification and a console logger.
// Not the platform's code; only what the plug-in and the example call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lantedor.Diagnostics.Logging;
using Lantedor.Diagnostics.Logging.Core;
using Lantedor.ServiceModel.Loading;
using Lantedor.ServiceModel.Logging;
using Lantedor.ServiceModel.Messaging;
using Lantedor.ServiceModel.Publishing;
using Lantedor.ServiceModel.ServiceInterfaces;

namespace Lantedor.ServiceModel
{
    public enum LoadingStrategyType
    {
        InProcess,
        Distributed,
        Custom,
        IsolatedProcess,
        Process,
        RemoteProcess,
        Out_of_process_32bit,
        Out_of_process_64bit
    }

    public sealed class ServiceLostEventArgs : EventArgs
    {
        public ServiceLostEventArgs(string serviceUri) => ServiceUri = serviceUri;

        public string ServiceUri { get; }
    }

    /// <summary>The registry of the services of this process, by URI.</summary>
    public static class ServicePortal
    {
        private static readonly ConcurrentDictionary<string, object> s_services = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Publishes a service at a URI, as the platform does for its own services.</summary>
        public static void RegisterService(string uri, object service)
        {
            s_services[uri] = service;
            if (service is LantedorService lantedorService)
            {
                lantedorService.ServiceUri = uri;
            }
        }

        internal static void Unregister(string uri) => s_services.TryRemove(uri, out _);

        internal static object Find(string uri) => uri != null && s_services.TryGetValue(uri, out var service) ? service : null;

        internal static IEnumerable<KeyValuePair<string, object>> Under(string uriPrefix) =>
            s_services.Where(x => x.Key.StartsWith(uriPrefix, StringComparison.OrdinalIgnoreCase)).ToList();

        public static ServiceHostProxy CreateServiceHostProxy(string serverUri) => new(serverUri);

        public static T CreateServiceProxy<T>(string uri) where T : class => Find(uri) as T;

        /// <summary>Gives the domain at that URI, or null when no service runs in it.</summary>
        public static ServiceDomainProxy CreateServiceDomainProxy(string domainUri) =>
            Under(domainUri.TrimEnd('/') + "/").Any() ? new ServiceDomainProxy(domainUri.TrimEnd('/')) : null;
    }

    public sealed class ServiceDomainProxy
    {
        private readonly string m_domainUri;

        internal ServiceDomainProxy(string domainUri) => m_domainUri = domainUri;

        public T CreateServiceProxy<T>(string friendlyName) where T : class => ServicePortal.CreateServiceProxy<T>(m_domainUri + "/" + friendlyName);
    }

    public static class ServiceProxy
    {
        public static void SetRequestTimeout(object proxy, int timeoutMilliseconds)
        {
        }

        /// <summary>Tells the handler when the service behind the proxy is destroyed.</summary>
        public static void SubscribeServiceLost(object proxy, EventHandler<ServiceLostEventArgs> handler)
        {
            if (proxy is LantedorService service)
            {
                service.ServiceLost += handler;
            }
        }

        /// <summary>Starts the call on the proxy on another thread; the callback gets it when it has ended.</summary>
        public static IAsyncResult BeginCall<T>(T proxy, Func<T, object> call, AsyncCallback callback)
        {
            var task = Task.Run(() => call(proxy));
            task.ContinueWith(x => callback?.Invoke(x));
            return task;
        }

        /// <summary>The result of a call started asynchronously on a proxy.</summary>
        public static object EndCall(IAsyncResult asyncResult) => ((Task<object>)asyncResult).GetAwaiter().GetResult();
    }
}

namespace Lantedor.ServiceModel.ServiceInterfaces
{
    public sealed class ServiceHostProxy
    {
        private readonly string m_serverUri;

        internal ServiceHostProxy(string serverUri) => m_serverUri = serverUri;

        public Task<bool> ServiceDomainExistsAsync(string domainId) => Task.FromResult(ServicePortal.Under(m_serverUri + domainId + "/").Any());

        public Task DestroyServiceDomainAsync(string domainId)
        {
            foreach (var service in ServicePortal.Under(m_serverUri + domainId + "/"))
            {
                if (service.Value is LantedorService lantedorService)
                {
                    lantedorService.Destroy();
                }

                ServicePortal.Unregister(service.Key);
            }

            return Task.CompletedTask;
        }

        /// <summary>Creates the service in its domain of this server unless it runs there already.</summary>
        public Task<bool> CreateServiceIfNotExistAsync(ServiceDomainCreationInfo domainInfo, Type serviceType, string friendlyName, object arguments)
        {
            string uri = m_serverUri + domainInfo.ServiceDomainId + "/" + friendlyName;
            if (ServicePortal.Find(uri) == null)
            {
                var service = (LantedorService)Activator.CreateInstance(serviceType);
                service.ServiceDomain = new ServiceDomain(GSpot.GSpotProtocol.ServerOf(m_serverUri), domainInfo.ServiceDomainId, domainInfo.LoadingStrategy);
                ServicePortal.RegisterService(uri, service);
            }

            return Task.FromResult(true);
        }
    }
}

namespace Lantedor.ServiceModel.GSpot
{
    public static class GSpotProtocol
    {
        public static string CreateUri(string serverGuid) => $"gspot://{serverGuid}/";

        public static string CreateUri(Guid serverGuid, string domainId) => CreateUri(serverGuid.ToString()) + domainId;

        internal static Guid ServerOf(string uri) => Guid.Parse(uri.Substring("gspot://".Length, 36));
    }
}

namespace Lantedor.ServiceModel.Loading
{
    public sealed class ServiceDomainCreationInfo
    {
        public ServiceDomainCreationInfo(string serviceDomainId, LoadingStrategyType loadingStrategy, string processName)
        {
            ServiceDomainId = serviceDomainId;
            LoadingStrategy = loadingStrategy;
            ProcessName = processName;
        }

        public string ServiceDomainId { get; }
        public LoadingStrategyType LoadingStrategy { get; }
        public string ProcessName { get; }
    }
}

namespace Lantedor.ServiceModel.Publishing
{
    public sealed class ServiceDomain
    {
        public ServiceDomain(Guid serverGuid, string serviceDomainId, LoadingStrategyType loadingStrategy)
        {
            ServerGuid = serverGuid;
            ServiceDomainId = serviceDomainId;
            LoadingStrategy = loadingStrategy;
        }

        public Guid ServerGuid { get; }
        public string ServiceDomainId { get; }
        public LoadingStrategyType LoadingStrategy { get; }
    }
}

namespace Lantedor.ServiceModel.Logging
{
    /// <summary>Writes the service's trace lines to the console.</summary>
    public sealed class ServiceLogger : ILogger
    {
        private readonly string m_source;

        public ServiceLogger(string source) => m_source = source;

        public void Trace(LogSeverity severity, TraceEntry entry) => Console.WriteLine($"[{severity}] {m_source}: {entry.Message}");

        public void TraceDebug(string message) => Trace(LogSeverity.Debug, new TraceEntry { Message = message });

        public void TraceInformation(string message) => Trace(LogSeverity.Info, new TraceEntry { Message = message });

        public void TraceError(Exception exception) => TraceError(exception, string.Empty);

        public void TraceError(Exception exception, string message) => Trace(LogSeverity.Error, new TraceEntry { Message = message + " " + exception });

        public void TraceError(string format, params object[] args) => Trace(LogSeverity.Error, new TraceEntry { Message = string.Format(format, args) });
    }
}

namespace Lantedor.ServiceModel.Messaging
{
    /// <summary>A service of the host: its URI and domain, its logger, its parent and its loss.</summary>
    public abstract class LantedorService : IDisposable
    {
        private readonly List<LantedorService> m_children = new();
        private bool m_destroyed;

        protected LantedorService() => ServiceLogger = new ServiceLogger(GetType().Name);

        public string ServiceUri { get; internal set; }
        public ServiceDomain ServiceDomain { get; internal set; }
        public ServiceLogger ServiceLogger { get; }
        public bool IsDisposed { get; private set; }

        internal event EventHandler<ServiceLostEventArgs> ServiceLost;

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;
            OnDispose();
        }

        protected virtual void OnDispose()
        {
        }

        /// <summary>Makes this service a child of the service at parentUri: its loss reaches OnParentServiceLost.</summary>
        protected Task RegisterParentServiceAsync(string parentUri)
        {
            if (ServicePortal.Find(parentUri) is not LantedorService parent)
            {
                throw new InvalidOperationException("No service at " + parentUri);
            }

            lock (parent.m_children)
            {
                parent.m_children.Add(this);
            }

            return Task.CompletedTask;
        }

        protected virtual void OnParentServiceLost(object sender, ServiceLostEventArgs e)
        {
        }

        /// <summary>Disposes the service, takes it out of the host and tells its subscribers and children.</summary>
        protected void AutoDestroy() => Destroy();

        internal void Destroy()
        {
            LantedorService[] children;
            lock (m_children)
            {
                if (m_destroyed)
                {
                    return;
                }

                m_destroyed = true;
                children = m_children.ToArray();
            }

            Dispose();
            ServicePortal.Unregister(ServiceUri);
            var args = new ServiceLostEventArgs(ServiceUri);
            ServiceLost?.Invoke(this, args);
            foreach (var child in children)
            {
                child.OnParentServiceLost(this, args);
            }
        }
    }
}
