/*
 * Adds the REST role's configuration tab to the role property pages. The tab has a fixed
 * identifier, icon, title and priority. It hosts the view held in m_view and forwards
 * initialization, refresh, reset and save to it, and it passes the view's Modified event on to the
 * base class.
 */
using Lantedor.RoleManagement.Utilities.Controls;
using Lantedor.Sentinel.Common.Enumerations;
using System;
using System.Threading.Tasks;
using Lantedor.Epsilon.Common.Interfaces.Workspace;
using Lantedor.Sentinel.Resources;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities;

namespace Lantedor.Sdk.Rest.RolePlugin.Configuration
{
    /// <summary>
    /// Interaction logic for RestRolePropertyPage.xaml
    /// </summary>
    public partial class RestRolePropertyPage : RoleConfigurationPageBase
    {
       
        public override System.Windows.Media.ImageSource Icon
        {
            get { return ImageProvider.GetImageSource(Images.SmallImage.HomepageComponents); }
        }
        public override Guid Identifier
        {
            get { return new Guid("{AF0F3FE6-8EEE-46C0-A336-E5BFC61E5299}"); }
        }

        public override int Priority
        {
            get { return 100; }
        }
        public override string Text
        {
            get { return TLanguage.GetString(1492); }
        }

        public RestRolePropertyPage()
        {
            InitializeComponent();
        }
    
        /// <summary>
        /// Not an override, so the owner must call it with the workspace and role before the view
        /// can load anything.
        /// </summary>
        public Task InitializeAsync(IWorkspace workspace, IBORole role)
        {
            return m_view.InitializeAsync(workspace, role);
        }

        #region Methods
        
        public override void RefreshPage()
        {
            base.RefreshPage();
            // The task is not awaited, so the refresh may finish after this method returns.
            m_view.RefreshAsync();
        }
        
        public override bool ResetState(bool removeFromCache)
        {
            // The view is refreshed from the role before the base reset runs, and the refresh is
            // not awaited.
            m_view.RefreshAsync();
            return base.ResetState(removeFromCache);
        }
        
        public override bool SaveState(bool beforeUnloading)
        {
            // If the view cannot produce data, the base save is skipped and false aborts the save.
            if (m_view.Save() == false) return false;
            
            return base.SaveState(beforeUnloading);
        }
     
        private void OnViewModified(object sender, EventArgs e)
        {
            OnModified();
        }
        #endregion
    }
}
