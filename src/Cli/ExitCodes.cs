/*
 * Process exit codes; mcp install and uninstall return only Success, Failed or UsageError, while
 * the build help also documents 3 to 6.
 */
namespace AlvoZo.Cli;

internal static class ExitCodes
{
    public const int Success = 0;
    public const int Failed = 1;
    public const int UsageError = 2;
    public const int RefusedByCheck = 3;
    public const int RefusedByLicense = 4;
    public const int RefusedByOutputFolder = 5;
    public const int ProjectCannotBeOpened = 6;
}
