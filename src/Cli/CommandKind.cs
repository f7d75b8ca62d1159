/*
 * The kinds of command the command line tells apart, including a usage error.
 */
namespace AlvoZo.Cli;

internal enum CommandKind
{
    Help,
    Version,
    Build,
    Mcp,
    McpInstall,
    McpUninstall,
    McpList,
    UsageError
}
