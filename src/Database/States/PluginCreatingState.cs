/*
 * Adds an IDatabaseSupport to the standard database-creation state. The info class carries the
 * support next to the base creation info. The state then takes its table-creation script from that
 * support, passing the target database name.
 */
using Lantedor.RoleManagement.Utilities.DatabaseManagement;
using Lantedor.Sdk.Rest.RolePlugin.Database.Interfaces;

namespace Lantedor.Sdk.Rest.RolePlugin.Database.States
{
    internal sealed class PluginCreatingStateInfo : DatabaseCreateInfo
    {
        public IDatabaseSupport DatabaseSupport { get; }

        public PluginCreatingStateInfo(DatabaseCreateInfo info, IDatabaseSupport databaseSupport) : base(info)
        {
            DatabaseSupport = databaseSupport;
        }
    }
    
    internal sealed class PluginCreatingState : Lantedor.RoleManagement.Utilities.DatabaseManagement.States.CreatingState
    {
        private readonly IDatabaseSupport m_databaseSupport;

        public PluginCreatingState(PluginCreatingStateInfo info) : base(info)
        {
            m_databaseSupport = info.DatabaseSupport;
        }
        
        protected override string GetSpecificTablesCreationScript()
        {
            // m_databaseInfo comes from the base state, and its Database name is passed to the
            // support.
            return m_databaseSupport.GetSpecificCreationScript(m_databaseInfo.Database);
        }
    }
}
