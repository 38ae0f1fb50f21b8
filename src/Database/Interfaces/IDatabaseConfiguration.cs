/*
 * Supplies the database instance, database name, credential and connection string, plus a method
 * that creates a SqlConnection.
 */
using System.Data.SqlClient;

namespace Lantedor.Sdk.Rest.RolePlugin.Database.Interfaces
{
    public interface IDatabaseConfiguration
    {
        string DatabaseInstance { get; }

        string DatabaseName { get; }

        SqlCredential Credential { get; }

        string ConnectionString { get; }

        SqlConnection CreateSqlConnection();
    }
}
