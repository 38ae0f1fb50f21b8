/*
 * A UserControl that owns a RestRolePropertyPresenter and exposes its embedded Chrome browser to
 * it. Initialization, refresh and save are handed to the presenter. The presenter calls
 * FireModified to raise Modified, which the hosting page listens to.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Lantedor.Epsilon.Common.Interfaces.Workspace;
using Lantedor.Sentinel.Resources;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities;
using Lantedor.Windows.Controls.WebBrowsers.Chrome;

namespace Lantedor.Sdk.Rest.RolePlugin.Configuration
{
    /// <summary>
    /// Interaction logic for RestRolePropertyView.xaml
    /// </summary>
    public partial class RestRolePropertyView : UserControl
    {
        
        public event EventHandler Modified;
        protected IWorkspace Workspace { get; private set; }
        public RestRolePropertyPresenter Presenter { get; private set; }
        public ChromeWebBrowser Browser { get; private set; }
        
        /// <summary>
        /// Runs once before the first view is built, so the browser engine is set up in incognito
        /// mode before any browser control exists.
        /// </summary>
        static RestRolePropertyView()
        {
            WebBrowserEngine.Initialize(WebBrowserEngineSettings.GetIncognitoModeSettings(null));
        }

        public RestRolePropertyView()
        {
            // The presenter exists before InitializeComponent, and Browser is set afterwards
            // because m_browser is created by InitializeComponent.
            Presenter  = new RestRolePropertyPresenter();
            InitializeComponent();
            m_browser.ClearRequestHandler();
            Browser = m_browser;
        }

       
        public Task InitializeAsync(IWorkspace workspace, IBORole boRole)
        {
            Workspace = workspace;
            return Presenter.InitializeAsync(this, workspace.Proxy, boRole);
        }

        public Task RefreshAsync()
        {
            return Presenter.RefreshAsync();
        }
        
        public bool Save()
        {
            return Presenter.Save();
        }

        public void FireModified()
        {
            Modified?.Invoke(this, EventArgs.Empty);
        }
    }
}
