/*
 * Describes one schema upgrade step: a script taking SourceVersion to TargetVersion.
 */
namespace Lantedor.Sdk.Rest.RolePlugin.Database.Interfaces
{
    public interface IDatabaseUpgradeItem
    {
        int SourceVersion { get; }

        int TargetVersion { get; }

        string UpgradeScript { get; }
    }
}
