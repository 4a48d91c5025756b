/*
 * Names the five Azure permission window tabs, ServerState through KillConnection.
 */
namespace quateRo.View.Azure
{
    public enum AzurePermissionWindowTab
    {
        ServerState, DatabaseState, ViewDefinition, AlterEventSession, KillConnection
    }
}
