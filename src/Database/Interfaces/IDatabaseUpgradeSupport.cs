/*
 * Lists the schema upgrade steps that a plugin supplies.
 */
using System.Collections.Generic;

namespace Lantedor.Sdk.Rest.RolePlugin.Database.Interfaces
{
    public interface IDatabaseUpgradeSupport
    {
        IEnumerable<IDatabaseUpgradeItem> GetDatabaseUpgradeItems();
    }
}
