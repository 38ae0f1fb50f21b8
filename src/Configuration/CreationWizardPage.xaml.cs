/*
 * Lets the user pick which installed REST plug-in a new role will run, then stamps that choice
 * onto the created role. The constructor asks the server's plug-in registry for its descriptor
 * list without blocking. The reply callback moves itself onto the UI thread and turns each
 * descriptor into a PluginTypeItem in m_pluginTypes. The selection lives in the SelectedPluginType
 * dependency property, and its change callback reports validity to the wizard through
 * ValidStateChanged. Most wizard-facing members and PostCreation dereference SelectedPluginType,
 * so they rely on the wizard asking for them only once IsStateValid is true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using Lantedor.ServiceModel;
using Lantedor.ServiceModel.GSpot;
using Lantedor.Sdk.Rest.Client.Role;
using Lantedor.Sentinel.Common.Enumerations;
using Lantedor.Sentinel.Common.Interfaces.Role;
using Lantedor.Sentinel.Resources;
using Lantedor.Synergis.Common.Enumerations;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities;
using Lantedor.Synergis.Common.Interfaces.Services;

namespace Lantedor.Sdk.Rest.RolePlugin.Configuration
{
    /// <summary>
    /// Interaction logic for CreationWizardPage.xaml
    /// </summary>
    public partial class CreationWizardPage : UserControl, IRoleSpecificCreationPage
    {
        private readonly ObservableCollection<PluginTypeItem> m_pluginTypes = new ObservableCollection<PluginTypeItem>();
        private IRestService m_service;
        private bool m_valid;

        public string AgentServerXmlInfo => "";
	    public AgentType AgentType => AgentType.None;
	    public string AgentXmlInfo => "";
	    /// <summary>
	    /// Falls back to a localized resource string when the chosen plug-in has no description.
	    /// </summary>
	    public string DescriptionPrefix => SelectedPluginType.Description ?? TLanguage.GetString(7181);
        public ExternalSystemType ExternalSystemType => ExternalSystemType.GenericRESTServer;
        public bool IsStateValid => SelectedPluginType != null;
	    public string NamePrefix => SelectedPluginType.Name;
	    public Bitmap SmallImage => SelectedPluginType.SmallImage;
	    public Bitmap LargeImage => SelectedPluginType.LargeImage;
	    /// <summary>
	    /// Each read builds a new read-only wrapper, but every wrapper views the same
	    /// m_pluginTypes, so items added later still appear through it.
	    /// </summary>
	    public ReadOnlyObservableCollection<PluginTypeItem> PluginTypes => new ReadOnlyObservableCollection<PluginTypeItem>(m_pluginTypes);

	    public List<string> PreCreationDetails => new List<string>
	    {
		    $"Plugin type: {SelectedPluginType.Name}",
	    };

	    /// <summary>
	    /// The change callback is what turns a selection made through a binding into a
	    /// ValidStateChanged notification.
	    /// </summary>
	    public static readonly DependencyProperty SelectedPluginTypeProperty =
		    DependencyProperty.Register("SelectedPluginType", typeof(PluginTypeItem), typeof(CreationWizardPage), new PropertyMetadata(null, OnSelectedPluginTypePropertyChanged));
	    
		public PluginTypeItem SelectedPluginType
		{
			get { return (PluginTypeItem)GetValue(SelectedPluginTypeProperty); }
			set { SetValue(SelectedPluginTypeProperty, value); }
		}
		
        /// <summary>
        /// The plug-in's default configuration becomes the role's initial XML info.
        /// </summary>
        public string XmlInfo => SelectedPluginType.DefaultConfig;
        public IDatabaseConfiguration DatabaseConfiguration => null;
        public event Action<bool> ValidStateChanged;
        /// <summary>
        /// serverId picks the server whose interface domain is asked for the plug-in list.
        /// </summary>
        public CreationWizardPage(Guid serverId)
        {
            InitializeComponent();
            // The platform's plug-in registry, reached in the server's interface domain; the list
            // of installed plug-ins arrives in OnPluginDescriptorListReceived.
            m_service = ServicePortal.CreateServiceDomainProxy(GSpotProtocol.CreateUri(serverId, "InterfaceDomain"))?.CreateServiceProxy<IRestService>("RestService");
            // The call is asynchronous, so the list is empty until the callback runs.
            ServiceProxy.BeginCall(m_service, service => service.GetPluginDescriptorList(), OnPluginDescriptorListReceived);
        }

	    #region Methods

	    /// <summary>
	    /// Static because dependency property callbacks receive only the owning object; the cast
	    /// hands control to the instance.
	    /// </summary>
	    private static void OnSelectedPluginTypePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	    {
		    var self = d as CreationWizardPage;
		    self?.OnSelectedPluginTypeChanged();
	    }

	    /// <summary>
	    /// m_valid starts false and the event fires only on a transition. For example, selecting A
	    /// gives false to true and one event, selecting B then keeps true and raises nothing, and
	    /// clearing the selection gives true to false and one event.
	    /// </summary>
	    private void OnSelectedPluginTypeChanged()
	    {
		    var valid = IsStateValid;
		    if (m_valid != valid)
		    {
			    m_valid = valid;
			    ValidStateChanged?.Invoke(valid);
		    }
	    }

	    private void OnPluginDescriptorListReceived(IAsyncResult ar)
	    {
		    // The async callback may arrive on a worker thread, and m_pluginTypes must be changed
		    // on the UI thread. The method re-posts itself to the dispatcher and returns, and on
		    // the second pass CheckAccess succeeds.
		    if (!Dispatcher.CheckAccess())
		    {
			    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
			                           new Action(() => { OnPluginDescriptorListReceived(ar); }));
			    return;
		    }

		    try
		    {
			    // Clearing first keeps a repeated reply from duplicating entries.
			    m_pluginTypes.Clear();
			    // A result that is not a List<RestRoleDescriptor> leaves the list empty rather
			    // than partly filled.
			    var descriptor = ServiceProxy.EndCall(ar) as List<RestRoleDescriptor>;
			    if (descriptor != null)
			    {
				    foreach (var pluginType in descriptor)
				    {
					    // Each descriptor is copied field by field, so Supports64Bits always takes
					    // the descriptor's value instead of the item's default.
					    m_pluginTypes.Add(new PluginTypeItem
					    {
						    PluginType = pluginType.PluginGuid,
						    Name = pluginType.Name,
						    Description = pluginType.Description,
						    Supports64Bits = pluginType.Supports64Bits,
						    ServiceDomain = pluginType.ServiceDomain,
						    DefaultConfig = pluginType.SpecificDefaultConfig,
						    Capabilities = pluginType.Capabilities,
						    SmallImage = pluginType.SmallImage,
						    LargeImage =pluginType.LargeImage
					    });
				    }
			    }
		    }
		    catch { }
	    }

        /// <summary>
        /// Runs after the role entity exists and copies the chosen plug-in's identity and runtime
        /// settings onto it.
        /// </summary>
        public void PostCreation(IBORole role)
        {
            role.RoleSubType = SelectedPluginType.PluginType;
            // 64-bit support selects the 64-bit out-of-process strategy, and anything else falls
            // back to the 32-bit one.
            role.OverriddenLoadingStrategy = SelectedPluginType.Supports64Bits ? LoadingStrategyType.Out_of_process_64bit : LoadingStrategyType.Out_of_process_32bit;
            role.ServiceDomain = SelectedPluginType.ServiceDomain;
            role.Capabilities = SelectedPluginType.Capabilities;

            // SpecificXml is replaced wholesale with a new config that only marks the plug-in as
            // not external.
            var specificConfig = new RestRoleConfig();
            specificConfig.ExternalPlugin = false;
			role.SpecificXml = specificConfig.ToString();
        }

        public void Dispose()
        {
        }

        // Helper class to display a plugin type in the UI
        public class PluginTypeItem
        {
	        public string Name { get; set; }
	        public string Description { get; set; }
	        public Guid PluginType { get; set; }
            public bool Supports64Bits { get; set; }
            public string ServiceDomain { get; set; }
            public string DefaultConfig { get; set; }
            public List<string> Capabilities { get; set; }
            public Bitmap SmallImage { get; set; }
            public Bitmap LargeImage { get; set; }
            /// <summary>
            /// Defaults to 64-bit for items built without a descriptor.
            /// </summary>
            public PluginTypeItem()
            {
                Supports64Bits = true;
            }
        }

        #endregion
    }
}
