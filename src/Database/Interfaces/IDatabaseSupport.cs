/*
 * Declares what a plugin needs from its database: the schema version it expects, a creation script
 * for a given database name, named cleanup thresholds, a cleanup call, and a setter for connection
 * details.
 */
using System.Collections.Generic;


namespace Lantedor.Sdk.Rest.RolePlugin.Database.Interfaces
{
    public interface IDatabaseSupport
    {
        int ExpectedVersion { get; }

        void DatabaseCleanup(string name, int retentionPeriod);

        IEnumerable<IDatabaseCleanupThreshold> GetDatabaseCleanupThresholds();

        string GetSpecificCreationScript(string databaseName);

        void SetDatabaseInformation(IDatabaseConfiguration databaseConfiguration);
    }
}
