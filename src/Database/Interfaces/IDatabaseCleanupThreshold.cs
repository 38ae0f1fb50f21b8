/*
 * Describes a named database cleanup setting with a title, a default retention period and a
 * default on or off state.
 */
namespace Lantedor.Sdk.Rest.RolePlugin.Database.Interfaces
{
    public interface IDatabaseCleanupThreshold
    {
        string Name { get; }

        string Title { get; }

        int DefaultRetentionPeriod { get; }

        bool DefaultIsEnabled { get; }
    }
}
