/*
 * Holds the help text for each command and the version line. For picks a text by subcommand, falls
 * back to the general help for null or any other value, and fills the {0} slot of the install and
 * uninstall texts with AppList, so their app lists follow AssistantClient.All. The texts are raw
 * string literals, so the indentation up to the closing quotes is removed from every line.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using AlvoZo.App.Services.Assistants.Setup;

namespace AlvoZo.Cli;

internal static class UsageText
{
    /// <summary>
    /// Returned as is without formatting, so any braces here stay literal.
    /// </summary>
    public const string General = """
        AlvoZo command line

        Usage:
          calrilio mcp                        Connect an AI assistant to AlvoZo (MCP over stdio).
          calrilio mcp install <app>          Add AlvoZo to an AI app on this PC.
          calrilio mcp install --list         Show the AI apps found on this PC.
          calrilio mcp uninstall <app>        Remove AlvoZo from an AI app.
          calrilio build <project.dctproj>    Build a project without the window.
          calrilio --help                     Show this help.
          calrilio --version                  Show the version.

        Run 'calrilio <command> --help' for the help of one command.
        """;

    /// <summary>
    /// The exit codes described here are values 0 to 6 of ExitCodes, so changing a number means
    /// changing both.
    /// </summary>
    public const string Build = """
        Usage:
          calrilio build <project.dctproj> [--target fivem|singleplayer] [--edition legacy|enhanced|both]
                    [--output <folder>] [--replace-output] [--accept-enhanced-warning]
                    [--leave-out-broken]
                    [--accept-singleplayer-ymt-warning]

        Builds the saved project without the window and prints a log. It builds what the project's settings say;
        the options build another target, FiveM edition or output folder without changing the project. It never
        saves the project, and it stops wherever the Build window would ask you something, unless an option
        below gives your answer.

        Options:
          --target <target>     fivem or singleplayer.
          --edition <edition>   The FiveM edition: legacy, enhanced or both.
          --output <folder>     Build into this folder. A relative folder is relative to the current folder.
          --replace-output      Replace output folders that an earlier build of this project made. A folder
                                with anything else in it is never replaced.
          --accept-enhanced-warning
                                Build add-on clothing for FiveM Enhanced although Enhanced's free YMT slots
                                are unconfirmed, as the Build window's Continue does. Players whose FiveM
                                Enhanced client lacks Cfx's fix may crash when their character loads.
          --leave-out-broken    Build without the items that have errors, as the Build window's Build without
                                these items does: for this build only, and listed in the log. An empty slot
                                stays where a left-out drawable was unless the project drops left-out
                                drawables. A drawable number past the collection's last one still stops the build.
          --accept-singleplayer-ymt-warning
                                Build a singleplayer pack that alone takes more of a freemode ped's YMT
                                slots than are free, as the Build window's Build anyway does. The ped may
                                crash when it loads, sooner with other add-on packs installed.

        Exit codes:
          0  Built.
          1  The build failed or was cancelled.
          2  Usage error.
          3  Refused by a check: the log says which option answers it, or open the project in AlvoZo.
          4  A license is needed, or the project is beyond the free limits.
          5  The output folder needs --replace-output, or no build may write into it.
          6  The project cannot be opened: it is missing or unreadable, or needs to be opened in CALRILIO once.
        """;

    /// <summary>
    /// Like General, this text is not formatted.
    /// </summary>
    public const string Mcp = """
        Usage:
          calrilio mcp

        Connects an AI assistant to the AlvoZo on this PC. Your AI app starts this command and talks to it
        over stdin and stdout. Turn on AI assistants in AlvoZo first: Options > Connected apps.

        'calrilio mcp install <app>' adds it to an AI app for you; 'calrilio mcp install --list' shows the apps found.
        """;

    /// <summary>
    /// For passes this text to string.Format with the app list as {0}, so any literal brace added
    /// here must be doubled or string.Format throws FormatException.
    /// </summary>
    public const string McpInstall = """
        Usage:
          calrilio mcp install <app>
          calrilio mcp install --list

        Adds AlvoZo to an AI app on this PC: it writes a "calrilio" entry that starts this copy's calrilio.exe into
        the app's own settings, through the app's own command where it has one. The app's settings file is backed up
        beside itself first, and no other entry or comment changes. An entry for another copy of AlvoZo
        (for example a portable copy that moved) is replaced. It also turns on AI assistants, unless Durty Cloth
        Tool is open: then turn them on there (Options > Connected apps).

        --list shows each AI app, whether it is on this PC and whether AlvoZo is added to it.

        Apps:
        {0}

        Exit codes:
          0  Added, or already added.
          1  The app was not found, or its settings could not be read or written (nothing was changed).
          2  Usage error.
        """;

    /// <summary>
    /// Formatted the same way as McpInstall, with the same app list in {0}.
    /// </summary>
    public const string McpUninstall = """
        Usage:
          calrilio mcp uninstall <app>

        Removes the "calrilio" entry from an AI app's settings, after a backup beside the file. Nothing else changes, and
        AI assistants stay on in AlvoZo.

        Apps:
        {0}

        Exit codes:
          0  Removed, or there was nothing to remove.
          1  The app was not found, or its settings could not be read or written (nothing was changed).
          2  Usage error.
        """;

    /// <summary>
    /// Matching is exact and case-sensitive, with one space in "mcp install"; e.g. "Build", "mcp
    /// install" or null all give General.
    /// </summary>
    public static string For(string? subcommand)
    {
        return subcommand switch
        {
            "build" => Build,
            "mcp" => Mcp,
            "mcp install" => string.Format(CultureInfo.InvariantCulture, McpInstall, AppList()),
            "mcp uninstall" => string.Format(CultureInfo.InvariantCulture, McpUninstall, AppList()),
            _ => General
        };
    }

    /// <summary>
    /// The apps, one per line, for the help text: the command name, then the displayed name.
    /// </summary>
    internal static string AppList()
    {
        // Each line is two spaces, the command name padded to 16 columns, then the display name. A
        // command name of 16 or more characters gets no space before the display name, and the
        // last line has no trailing newline.
        return string.Join(Environment.NewLine, AssistantClient.All.Select(client =>
            "  " + client.CommandName.PadRight(16) + client.DisplayName));
    }

    /// <summary>
    /// Only the first metadata attribute whose key is exactly CalrilioVersion, compared
    /// case-sensitively, is read from this assembly.
    /// </summary>
    public static string Version()
    {
        // The version comes from the CalrilioVersion assembly metadata; when it is missing or blank,
        // "unknown" is shown, and otherwise surrounding whitespace is trimmed.
        var version = typeof(UsageText).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, "CalrilioVersion", StringComparison.Ordinal))
            ?.Value;
        return "AlvoZo " + (string.IsNullOrWhiteSpace(version) ? "unknown" : version.Trim());
    }
}
