namespace Lantedor.Sdk.Rest.RolePlugin.Database {
    using Lantedor.Sdk.Rest.RolePlugin.Database.Interfaces;

    /// <summary>This class is used to store plugin upgrade item.</summary>
    public class PluginUpgradeItem : IDatabaseUpgradeItem {
        /// <summary>Gets or sets the source version of the upgrade script.</summary>
        /// <value>The source version.</value>
        public int SourceVersion { get; set; }

        /// <summary>Gets or sets the target version of the upgrade script.  The target version must not be lower than the source version.</summary>
        /// <value>The target version.</value>
        public int TargetVersion { get; set; }

        /// <summary>Gets or sets the query that performs the update.</summary>
        /// <value>The upgrade script.</value>
        public string UpgradeScript { get; set; } = string.Empty;
    }
}
