/*
 * States a client's entry is reported in; McpSetupCommand.Describe gives each its list text.
 */
namespace AlvoZo.App.Services.Assistants.Setup;

internal enum AssistantClientState
{
    NotFound,
    NotAdded,
    Added,
    NeedsRestart,
    OtherCopy,
    Moved,
    NeedsConfigFile,
    Unreadable,
    ForeignEntry,
    Disabled
}
