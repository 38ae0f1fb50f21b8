/*
 * Hosts a role plugin loaded at runtime. StartAsync registers with the parent service and asks the
 * server's interface domain for the descriptor of the given role subtype. It then loads the named
 * assembly and type by reflection, hooks the plugin's RequestRestart event to this container and
 * awaits the plugin's StartPluginAsync. Losing the parent or receiving a restart request both tear
 * the service down on a pool thread, and kill the process when the service runs in its own or a
 * remote process.
 */
using Lantedor.ServiceModel.Logging;
using Lantedor.ServiceModel.Publishing;
using Lantedor.Synergis.Common.Interfaces.Services;
using Lantedor.ServiceModel.GSpot;
using Lantedor.ServiceModel;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using Lantedor.ServiceModel.Messaging;

namespace Lantedor.Sdk.Rest.RolePlugin
{
    public class PluginContainer : LantedorService, IPluginContainer
    {
        public PluginContainer() { }

        public async Task StartAsync(string parentUri, Guid roleInstanceId, Guid roleSubType, Guid serverId, string restUrl, string token, string certThumbprint)
        {
            try
            {
                await RegisterParentServiceAsync(parentUri);

                // 1. Create proxy to the server's interface domain
                var serviceDomain = ServicePortal.CreateServiceDomainProxy(GSpotProtocol.CreateUri(serverId, "InterfaceDomain"));
                // If no proxy is returned, the method finishes without starting any plugin and
                // without raising an error.
                if (serviceDomain != null)
                {
                    //2. Get IRestService for our role type
                    RestRoleDescriptor roleDesc = serviceDomain.CreateServiceProxy<IRestService>("RestService").GetPluginDescriptor(roleSubType);

                    if (roleDesc == null)
                    {
                        throw new InvalidOperationException("Unable to load the plugin because the assembly cannot be found. Make sure the plugin is correctly installed and that the assembly is in the appropriate folder.");
                    }
                    // A missing or unloadable file throws here; the outer catch logs the exception
                    // and rethrows it.
                    Assembly assembly = Assembly.LoadFrom(roleDesc.PluginAssemblyLocation);
                    if (assembly != null)
                    {
                        // The plugin type is looked up by full name and needs a public
                        // parameterless constructor.
                        object instance = Activator.CreateInstance(assembly.GetType(roleDesc.PluginTypeFullName));
                        Type t = instance.GetType();
                        // Hooking the restart event is optional: if the plugin has no matching
                        // event or the handler signature does not fit, the exception is swallowed
                        // and startup continues.
                        try
                        {
                            WrapEventHandler(t, instance, "RequestRestart");
                        }
                        catch (Exception)
                        {
                        }
                        // StartPluginAsync must be a public instance method that takes these five
                        // arguments in this order and returns a Task. Awaiting it lets plugin
                        // startup failures reach the catch below.
                        await (Task)t.GetMethod("StartPluginAsync", BindingFlags.Instance | BindingFlags.Public).Invoke(instance, new object[] { roleInstanceId, serverId, restUrl, token, certThumbprint });

                    }
                }
            }
            catch (Exception ex)
            {
                this.ServiceLogger.TraceError("PluginContainer.Start failed {0}", ex);
                throw;
            }
        }

        /// <summary>
        /// Binds the container's own non-public method with the same name as the event.
        /// CreateDelegate throws if that method's signature does not fit the event's delegate type.
        /// </summary>
        private void WrapEventHandler(Type type, object instance, string eventName)
        {
            var handlerMethod = this.GetType().GetMethod(eventName, BindingFlags.Instance | BindingFlags.NonPublic);
            EventInfo eventInfo = type.GetEvent(eventName);
            var handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, handlerMethod);
            var addHandler = eventInfo.GetAddMethod();
            addHandler.Invoke(instance, new object[] { handler });
        }

        protected override void OnParentServiceLost(object sender, ServiceLostEventArgs e)
        {
            base.OnParentServiceLost(sender, e);


            this.ServiceLogger.TraceError("parent lost");
            // The callback queues the teardown on a pool thread and returns at once.
            ThreadPool.QueueUserWorkItem(delegate
            {
                AutoDestroy();

                if (ServiceDomain.LoadingStrategy == LoadingStrategyType.Process || ServiceDomain.LoadingStrategy == LoadingStrategyType.RemoteProcess)
                {
                    // Suicide since parent is gone
                    Process.GetCurrentProcess().Kill();
                }
            });
        }

        /// <summary>
        /// Found only by name through reflection in WrapEventHandler, so renaming this method
        /// silently stops the plugin's restart requests from arriving.
        /// </summary>
        private void RequestRestart(object sender, EventArgs e)
        {
            this.ServiceLogger.TraceError("RequestRestart");
            ThreadPool.QueueUserWorkItem(delegate
            {
                AutoDestroy();

                // With in-process loading, only AutoDestroy runs and the host process keeps
                // running.
                if (ServiceDomain.LoadingStrategy == LoadingStrategyType.Process || ServiceDomain.LoadingStrategy == LoadingStrategyType.RemoteProcess)
                {
                    // Suicide since parent is forcing a restart
                    Process.GetCurrentProcess().Kill();
                }
            });
        }
    }
}
