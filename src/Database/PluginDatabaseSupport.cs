/*
 * Database support for the plug-in that creates its tables from a settable script, reports upgrade
 * items from a settable list, and performs no cleanup. ExpectedVersion defaults to 1.
 */
using System.Collections.Generic;
using Lantedor.Sdk.Rest.RolePlugin.Database.Interfaces;

namespace Lantedor.Sdk.Rest.RolePlugin.Database
{
public class PluginDatabaseSupport: IDatabaseSupport, IDatabaseUpgradeSupport
{
    public string CreationScript { get; set; } = string.Empty;
    public int ExpectedVersion { get; set; } = 1;
    public List<PluginUpgradeItem> UpgradeItems { get; private set; } = new List<PluginUpgradeItem>();
    
    public void DatabaseCleanup(string name, int retentionPeriod)
    {
    }

    public IEnumerable<IDatabaseCleanupThreshold> GetDatabaseCleanupThresholds()
    {
        // An empty list, so no cleanup thresholds are offered.
        return new List<PluginCleanupThreshold>();
    }

    public IEnumerable<IDatabaseUpgradeItem> GetDatabaseUpgradeItems()
    {
        // Returns the live list, so items added later show up in the next call.
        return UpgradeItems;
    }
    
    public string GetSpecificCreationScript(string databaseName)
    {
        // The database name is ignored, and the same script serves every database.
        return CreationScript;
    }
    
    public void SetDatabaseInformation(IDatabaseConfiguration databaseConfiguration)
    {
    }
}

}
