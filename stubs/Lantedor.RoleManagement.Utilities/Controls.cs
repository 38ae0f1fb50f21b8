// Stand-in for the pages of the platform's configuration tool that a role builds on: real WPF
// base types with plain bodies. Not the platform's code.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using Lantedor.Epsilon.Common.Interfaces.Workspace;
using Lantedor.Sentinel.Common.Interfaces.Role;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities;
using Platform.Interfaces.UI.Pages;

namespace Lantedor.RoleManagement.Utilities.Controls
{
    public enum DatabaseTypes { App, ConfigurationLocal }

    /// <summary>What a role offers the configuration tool: its creation page and its other pages.</summary>
    public abstract class BaseRoleConfigurationSupport
    {
        public virtual IRoleSpecificCreationPage CreateSpecificCreationPage(IWorkspace workspace, Guid guidEntity) => null;

        public virtual List<IEntityConfigurationPage> CreateAdditionalConfigurationPages(IWorkspace workspace, Guid guidEntity) => new();
    }

    public class RoleConfigurationPageBase : UserControl, IEntityConfigurationPage
    {
        public event EventHandler Modified;

        public virtual ImageSource Icon => null;
        public virtual Guid Identifier => Guid.Empty;
        public virtual int Priority => 0;
        public virtual string Text => string.Empty;

        public virtual void RefreshPage()
        {
        }

        public virtual bool ResetState(bool removeFromCache) => true;

        public virtual bool SaveState(bool beforeUnloading) => true;

        protected void OnModified() => Modified?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The platform's page of a role's database settings.</summary>
    public class RoleServerDatabasePage : RoleConfigurationPageBase
    {
        public RoleServerDatabasePage(object owner)
        {
        }

        public void Initialize(IWorkspace workspace, IBORole role, DatabaseTypes databaseType)
        {
        }
    }
}
