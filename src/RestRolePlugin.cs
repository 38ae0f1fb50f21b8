using Lantedor.RoleManagement;
using Lantedor.ServiceModel;

namespace Lantedor.Sdk.Rest.RolePlugin
{
    /// <summary>
    /// Rest plugin Role.
    /// </summary>
    [RoleSupport(typeof(RestRolePluginSupport))]
    [RoleServiceProperty("RestRole", LoadingStrategyType.Distributed, ProcessName = "LantedorRestRole", IsSingleInstance = false, IsSystemCreationOnly = true)]
    [RoleProperty("{94477A58-8D8D-44A6-B5A7-52827BF38F23}", false, 14247, 14248, Lantedor.Sentinel.Common.Enumerations.Images.SmallImage.App_LaptopApps, Lantedor.Sentinel.Common.Enumerations.Images.LargeImage.App_LaptopApps)]
    public sealed class RestRolePlugin : RestRoleBase<RestRoleAgentPlugin>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RestRolePlugin"/> class.
        /// </summary>
        public RestRolePlugin()
            : base("LantedorRestRole", System.FormattableString.Invariant($"RestRole_Agent_{System.Guid.NewGuid()}"), "RestRole_Agent", true, true)
        {
        }
    }
}
