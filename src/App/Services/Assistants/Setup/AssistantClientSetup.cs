namespace AlvoZo.App.Services.Assistants.Setup;

// Adds, removes and inspects this program's entry in one assistant client's settings, reading
// that client's own files so the page can always show what is actually configured. The only
// program it runs is the client's own command-line tool.
internal sealed class AssistantClientSetup {
  // Family name of the Microsoft Store package Claude Desktop is installed as; its real files
  // live in the matching Packages folder. Kept here rather than looked up, so the search stays a
  // read of a fixed path and never enumerates the Store's catalog.
  internal const string ClaudeDesktopPackageFamily = "Claude_pzs8sxrjxfjjc";

  private const string ClaudeDesktopConfigFileName = "claude_desktop_config.json";

  private readonly AssistantSetupEnvironment _environment;

  // When this session last changed each client's settings, so a copy that was already running
  // then can be told to restart.
  private readonly System.Collections.Concurrent.ConcurrentDictionary<
    AssistantClientId,
    System.DateTime
  > _changedAt = new();

  public AssistantClientSetup(AssistantSetupEnvironment environment) {
    _environment = environment ?? throw new System.ArgumentNullException(nameof(environment));
  }

  // Reads every client once: running processes come from one snapshot, not one per client.
  public System.Collections.Generic.IReadOnlyList<AssistantClientStatus> Detect(
    string? commandLineHostPath
  ) {
    // One process snapshot serves every client. Program names shared by several clients are asked
    // for once, compared without regard to case.
    System.Collections.Generic.IReadOnlyList<RunningProgram> programs = _environment.RunningPrograms(
      [.. AssistantClient.All.SelectMany(client => client.ProgramNames).Distinct(
        System.StringComparer.OrdinalIgnoreCase
      )]
    );
    return [.. AssistantClient.All.Select(
        client => Status(client, commandLineHostPath, programs)
      )];
  }

  public AssistantClientStatus Detect(AssistantClientId id, string? commandLineHostPath) {
    AssistantClient client = AssistantClient.Get(id);
    // A client with no program names is never queried. Its empty list means it never counts as
    // running, so it never has to quit first and never needs a restart.
    System.Collections.Generic.IReadOnlyList<RunningProgram> programs =
      client.ProgramNames.Count > 0
        ? _environment.RunningPrograms(client.ProgramNames)
        : [];
    return Status(client, commandLineHostPath, programs);
  }

  public System.Threading.Tasks.Task<AssistantSetupResult> AddAsync(
    AssistantClientId id,
    string commandLineHostPath,
    System.Threading.CancellationToken cancellationToken
  ) {
    // The status is read again here rather than taken from the page, so the decision rests on the
    // files as they are now.
    AssistantClientStatus before = Detect(id, commandLineHostPath);
    ThrowIfUnusable(before);
    if (before.State is AssistantClientState.Added
      or AssistantClientState.NeedsRestart) {
      // Already there, and the page says so: doing it again is harmless but spends the
      // command's time and the client's settings file for nothing.
      return System.Threading.Tasks.Task.FromResult(
        new AssistantSetupResult(
          before,
          BackupPath: null,
          Changed: false,
          before.State == AssistantClientState.NeedsRestart
        )
      );
    }
    AssistantServerEntry entry = AssistantServerEntry.For(commandLineHostPath);
    return ChangeAsync(before, commandLineHostPath, expectEntry: true, cancellationToken,
      async executable => {
        // Any entry of our own, live or turned off, is moved aside first so the command never
        // refuses with the name taken.
        if (before.HasEntry) {
          // A failure here is tolerated because the command may not see the entry that was
          // detected in the file. The add that follows is still required to succeed.
          await RunAsync(
            executable, RemoveArguments(before.Client), cancellationToken, tolerateFailure: true
          ).ConfigureAwait(false);
        }
        await RunAsync(
          executable, AddArguments(before.Client, commandLineHostPath), cancellationToken,
          tolerateFailure: false
        ).ConfigureAwait(false);
      },
      file => before.Client.UsesToml
        ? TomlConfigEditor.SetEntry(file, "calrilio", entry)
        : JsonConfigEditor.SetEntry(
          file, before.Client.ContainerKey, "calrilio", entry,
          before.Client.WritesStdioType
        )
    );
  }

  public System.Threading.Tasks.Task<AssistantSetupResult> RemoveAsync(
    AssistantClientId id,
    string commandLineHostPath,
    System.Threading.CancellationToken cancellationToken
  ) {
    AssistantClientStatus before = Detect(id, commandLineHostPath);
    // A foreign entry is not an error when removing. Whether anything is taken away then depends
    // only on HasEntry below.
    if (before.State != AssistantClientState.ForeignEntry) {
      ThrowIfUnusable(before);
    }
    if (!before.HasEntry) {
      // Nothing of ours to take away; never touch someone else's entry.
      return System.Threading.Tasks.Task.FromResult(
        new AssistantSetupResult(before, BackupPath: null, Changed: false, false)
      );
    }
    return ChangeAsync(before, commandLineHostPath, expectEntry: false, cancellationToken,
      executable => RunAsync(
        executable, RemoveArguments(before.Client), cancellationToken, tolerateFailure: false
      ),
      file => before.Client.UsesToml
        ? TomlConfigEditor.RemoveEntry(file, "calrilio")
        : JsonConfigEditor.RemoveEntry(
          file, before.Client.ContainerKey, "calrilio"
        )
    );
  }

  private async System.Threading.Tasks.Task<AssistantSetupResult> ChangeAsync(
    AssistantClientStatus before,
    string commandLineHostPath,
    bool expectEntry,
    System.Threading.CancellationToken cancellationToken,
    System.Func<string, System.Threading.Tasks.Task> runCommand,
    System.Func<byte[], byte[]?> editFile
  ) {
    if (before.MustQuitFirst) {
      throw new AssistantSetupException(
        AssistantSetupFailure.AppRunning,
        "Quit " + before.Client.DisplayName + " completely first, also from the notification "
          + "area: it rewrites its settings while it runs."
      );
    }
    string path = before.ConfigPath;
    string? backup;
    if (before.Route == AssistantSetupRoute.Command) {
      // The client's own command records the entry itself; the copy is for when it gets that
      // wrong, so it is taken first and no edit is made by hand.
      backup = AssistantConfigFile.Backup(path, _environment.UtcNow);
      // Only Claude Code uses the Command route, and it counts as installed only when its
      // executable is found. An absent one stops earlier in ThrowIfUnusable as NotFound.
      await runCommand(CommandExecutable(before.Client)!).ConfigureAwait(false);
    } else {
      byte[] original = AssistantConfigFile.ReadOrEmpty(path);
      byte[]? edited = editFile(original);
      if (edited == null) {
        // Already exactly as wanted: no copy, no write, no restart tip.
        return new AssistantSetupResult(before, BackupPath: null, Changed: false, false);
      }
      // This is the last point where cancelling is honoured. After it the backup and the write run
      // to the end, so the file is never left half changed by a cancel.
      cancellationToken.ThrowIfCancellationRequested();
      backup = AssistantConfigFile.Backup(path, _environment.UtcNow);
      AssistantConfigFile.WriteAtomically(path, edited);
    }
    // The time is recorded before detecting again, so NeedsRestart in the fresh status compares
    // running copies against this change.
    _changedAt[before.Client.Id] = _environment.UtcNow;
    AssistantClientStatus after = Detect(before.Client.Id, commandLineHostPath);
    // A file that cannot be read after the change reports its own cause instead of the generic
    // "not written" failure below.
    if (after.State == AssistantClientState.Unreadable && after.Problem != null) {
      throw after.Problem;
    }
    // For an add, only an active entry that starts this copy counts as success. A disabled,
    // outdated, broken or foreign result fails. For a remove, any remaining entry of ours fails.
    if (expectEntry ? after.State is not (
          AssistantClientState.Added
            or AssistantClientState.NeedsRestart
        ) : after.HasEntry) {
      // The command, or an editor quirk, left the settings other than set: as good as a failure.
      throw new AssistantSetupException(
        AssistantSetupFailure.NotWritten,
        expectEntry
          ? "The entry is not in the settings afterwards."
          : "The entry is still in the settings afterwards."
      );
    }
    // This is a new snapshot taken after the change. The restart tip is shown whenever any copy of
    // the client is running, whatever its start time.
    bool running = after.Client.RestartsToLoad
      && IsRunningAtAll(after.Client, _environment.RunningPrograms(after.Client.ProgramNames));
    return new AssistantSetupResult(after, backup, Changed: true, RestartNeeded: running);
  }

  private static void ThrowIfUnusable(AssistantClientStatus status) {
    switch (status.State) {
      case AssistantClientState.NotFound:
        throw new AssistantSetupException(
          AssistantSetupFailure.NotFound,
          status.Client.DisplayName + " was not found on this PC."
        );
      case AssistantClientState.NeedsConfigFile:
        throw new AssistantSetupException(
          AssistantSetupFailure.NoConfigFile,
          "Open Settings > Developer > Edit Config in Claude Desktop once, then try again."
        );
      case AssistantClientState.ForeignEntry:
        throw new AssistantSetupException(
          AssistantSetupFailure.ForeignEntry,
          "Its settings already hold another server named calrilio, which does not start Durty Cloth "
            + "Tool; it is left as it is."
        );
      case AssistantClientState.Unreadable:
        // A status marked Unreadable without a recorded problem still fails, with a generic
        // file-access error.
        throw status.Problem ?? new AssistantSetupException(
          AssistantSetupFailure.FileAccess, "The settings could not be read."
        );
    }
  }

  private async System.Threading.Tasks.Task RunAsync(
    string executable,
    System.Collections.Generic.IReadOnlyList<string> arguments,
    System.Threading.CancellationToken cancellationToken,
    bool tolerateFailure
  ) {
    SetupCommandResult result;
    try {
      result = await _environment.RunAsync(executable, arguments, cancellationToken)
        .ConfigureAwait(false);
    } catch (System.Exception exception)
      when (exception is System.ComponentModel.Win32Exception
        or System.IO.IOException or System.InvalidOperationException) {
      throw new AssistantSetupException(
        AssistantSetupFailure.CommandNotStarted,
        System.IO.Path.GetFileName(executable) + " did not start: " + exception.Message, exception
      );
    }
    if (result.TimedOut) {
      throw new AssistantSetupException(
        AssistantSetupFailure.CommandNotStarted,
        System.IO.Path.GetFileName(executable) + " did not finish within "
          + ((int)AssistantSetupEnvironment.CommandTimeout.TotalSeconds).ToString()
          + " seconds."
      );
    }
    // A tolerated failure covers only a non-zero exit code. A command that did not start or timed
    // out still throws.
    if (result.ExitCode != 0 && !tolerateFailure) {
      throw new AssistantSetupException(
        AssistantSetupFailure.CommandFailed,
        FirstLine(
          result.Output,
          System.IO.Path.GetFileName(executable) + " ended with exit code "
            + result.ExitCode.ToString() + "."
        )
      );
    }
  }

  private static string FirstLine(string output, string fallback) {
    // The first non-blank line, trimmed (which also drops a trailing \r), is capped at 300
    // characters. For example, a 450-character line keeps its first 300. Output with no text falls
    // back to the exit-code message.
    string? line = output.Split('\n', System.StringSplitOptions.RemoveEmptyEntries
      | System.StringSplitOptions.TrimEntries).FirstOrDefault();
    return string.IsNullOrEmpty(line) ? fallback : line.Length <= 300 ? line
      : line[..300];
  }

  // The client's own command arguments, testable without running anything.
  internal static System.Collections.Generic.IReadOnlyList<string> AddArguments(
    AssistantClient client,
    string commandLineHostPath
  ) => client.Id == AssistantClientId.ClaudeCode
      ? ["mcp", "add", "--scope", "user", "--transport", "stdio",
        "calrilio", "--", commandLineHostPath, "mcp"]
      : throw new System.ArgumentOutOfRangeException(nameof(client));

  internal static System.Collections.Generic.IReadOnlyList<string> RemoveArguments(
    AssistantClient client
  ) => client.Id == AssistantClientId.ClaudeCode
      ? ["mcp", "remove", "--scope", "user", "calrilio"]
      : throw new System.ArgumentOutOfRangeException(nameof(client));

  private AssistantClientStatus Status(
    AssistantClient client,
    string? commandLineHostPath,
    System.Collections.Generic.IReadOnlyList<RunningProgram> programs
  ) {
    AssistantClientStatus status;
    try {
      status = StatusOfFile(client, commandLineHostPath, programs);
    } catch (AssistantSetupException exception) {
      // JsonFile is a placeholder route here, because Locate itself may be what threw and the real
      // route is then unknown.
      status = new AssistantClientStatus(
        client, AssistantClientState.Unreadable, AssistantSetupRoute.JsonFile, null, null,
        exception
      );
    } catch (System.Exception exception) when (exception is System.IO.IOException
      or System.UnauthorizedAccessException or System.Security.SecurityException
      or System.InvalidOperationException) {
      status = new AssistantClientStatus(
        client, AssistantClientState.Unreadable, AssistantSetupRoute.JsonFile, null, null,
        new AssistantSetupException(AssistantSetupFailure.FileAccess, exception.Message, exception)
      );
    }
    // MustQuitFirst is set for every state, Unreadable included, so a running client that rewrites
    // its settings blocks any change.
    return status with {
      MustQuitFirst = client.RewritesConfigWhileRunning && IsRunningAtAll(client, programs)
    };
  }

  private AssistantClientStatus StatusOfFile(
    AssistantClient client,
    string? commandLineHostPath,
    System.Collections.Generic.IReadOnlyList<RunningProgram> programs
  ) {
    (bool installed, AssistantSetupRoute route, string? path) = Locate(client);
    if (!installed) {
      return new AssistantClientStatus(client, AssistantClientState.NotFound, route, path, null);
    }
    if (path == null) {
      return new AssistantClientStatus(
        client, AssistantClientState.NeedsConfigFile, route, null, null
      );
    }
    try {
      if (!System.IO.File.Exists(path)) {
        // No settings file yet: the first add creates one.
        return new AssistantClientStatus(
          client, AssistantClientState.NotAdded, route, path, null
        );
      }
      byte[] bytes = AssistantConfigFile.ReadOrEmpty(path);
      AssistantServerEntry? entry = client.UsesToml
        ? TomlConfigEditor.ReadEntry(bytes, "calrilio", out bool found)
        : JsonConfigEditor.ReadEntry(
            bytes, client.ContainerKey, "calrilio", out found
          );
      if (!found || entry == null) {
        return new AssistantClientStatus(
          client, AssistantClientState.NotAdded, route, path, null
        );
      }
      // Disabled is checked before restart: a turned-off entry of this copy reports Disabled even
      // when a running copy would otherwise need a restart.
      AssistantClientState state = entry.StartsThisCopy(commandLineHostPath)
        ? entry.Disabled ? AssistantClientState.Disabled
          : NeedsRestart(client, programs) ? AssistantClientState.NeedsRestart
          : AssistantClientState.Added
        : StateOfOtherEntry(entry);
      return new AssistantClientStatus(client, state, route, path, entry.Command);
    } catch (AssistantSetupException exception) {
      return new AssistantClientStatus(
        client, AssistantClientState.Unreadable, route, path, null, exception
      );
    }
  }

  // Only a copy of the client that was already running when this session changed its settings,
  // or one whose start time is unknown, has to be restarted.
  private bool NeedsRestart(
    AssistantClient client, System.Collections.Generic.IReadOnlyList<RunningProgram> programs
  ) => client.RestartsToLoad
    && _changedAt.TryGetValue(client.Id, out System.DateTime changed)
    && programs.Any(program => client.IsItsProgram(program)
      && (program.StartedUtc is not System.DateTime started || started < changed));

  private static bool IsRunningAtAll(
    AssistantClient client, System.Collections.Generic.IReadOnlyList<RunningProgram> programs
  ) => programs.Any(client.IsItsProgram);

  // The entry is named calrilio but does not start this copy: one of ours whose program is still
  // there, one of ours whose program is gone, or somebody else's.
  private static AssistantClientState StateOfOtherEntry(AssistantServerEntry entry) {
    try {
      // "Ours" means the file name calrilio.exe (any case) with exactly one argument, "mcp" (exact
      // case). Anything else named calrilio is foreign and is never removed or overwritten.
      bool ourShape = string.Equals(
          System.IO.Path.GetFileName(entry.Command), "calrilio.exe",
          System.StringComparison.OrdinalIgnoreCase
        )
        && entry.Args.Count == 1
        && string.Equals(entry.Args[0], "mcp", System.StringComparison.Ordinal);
      return ourShape
        ? System.IO.File.Exists(entry.Command)
          ? AssistantClientState.OtherCopy
          : AssistantClientState.Moved
        : AssistantClientState.ForeignEntry;
    } catch (System.Exception exception)
      when (exception is System.ArgumentException or System.NotSupportedException) {
      // A command text that is not a valid path cannot be one of ours, so it is left as foreign.
      return AssistantClientState.ForeignEntry;
    }
  }

  private (bool Installed, AssistantSetupRoute Route, string? ConfigPath) Locate(
    AssistantClient client
  ) {
    string home = _environment.UserProfile;
    string roaming = _environment.RoamingAppData;
    string local = _environment.LocalAppData;
    switch (client.Id) {
      case AssistantClientId.ClaudeDesktop:
        // Known paths only; no drive-wide guessing.
        bool installed = System.IO.Directory.Exists(System.IO.Path.Combine(
                local, "Packages", ClaudeDesktopPackageFamily
              )) || System.IO.Directory.Exists(System.IO.Path.Combine(roaming, "Claude"))
              || System.IO.Directory.Exists(System.IO.Path.Combine(local, "AnthropicClaude"));
        return (installed, AssistantSetupRoute.JsonFile, ClaudeDesktopConfigPath());
      case AssistantClientId.ClaudeCode:
        // The client's settings, respecting a folder this copy was told to use instead.
        string claudeDirectory = FolderVariable("CLAUDE_CONFIG_DIR") ?? home;
        return (
          CommandExecutable(client) != null,
          AssistantSetupRoute.Command,
          System.IO.Path.Combine(claudeDirectory, ".claude.json")
        );
      case AssistantClientId.Codex:
        string codexHome = FolderVariable("CODEX_HOME")
          ?? System.IO.Path.Combine(home, ".codex");
        return (
          CommandExecutable(client) != null
            || System.IO.Directory.Exists(codexHome)
            || HasPackage(local, "OpenAI.Codex_") || HasPackage(local, "OpenAI.ChatGPT-Desktop_"),
          AssistantSetupRoute.TomlFile,
          System.IO.Path.Combine(codexHome, "config.toml")
        );
      case AssistantClientId.Cursor:
        return (
          System.IO.File.Exists(System.IO.Path.Combine(
              local, "Programs", "cursor", "Cursor.exe"
            )) || System.IO.Directory.Exists(System.IO.Path.Combine(home, ".cursor")),
          AssistantSetupRoute.JsonFile,
          System.IO.Path.Combine(home, ".cursor", "mcp.json")
        );
      case AssistantClientId.VsCode:
        return (
          System.IO.File.Exists(System.IO.Path.Combine(
              local, "Programs", "Microsoft VS Code", "Code.exe"
            )) || System.IO.File.Exists(System.IO.Path.Combine(
              _environment.ProgramFiles, "Microsoft VS Code", "Code.exe"
            )) || System.IO.Directory.Exists(System.IO.Path.Combine(roaming, "Code", "User")),
          AssistantSetupRoute.JsonFile,
          System.IO.Path.Combine(roaming, "Code", "User", "mcp.json")
        );
      case AssistantClientId.LmStudio:
        return (
          System.IO.Directory.Exists(System.IO.Path.Combine(home, ".lmstudio")),
          AssistantSetupRoute.JsonFile,
          System.IO.Path.Combine(home, ".lmstudio", "mcp.json")
        );
      case AssistantClientId.Gemini:
        return (
          System.IO.Directory.Exists(System.IO.Path.Combine(home, ".gemini"))
            || _environment.FindOnPath("gemini.cmd") != null
            || _environment.FindOnPath("gemini.exe") != null,
          AssistantSetupRoute.JsonFile,
          System.IO.Path.Combine(home, ".gemini", "settings.json")
        );
      default:
        throw new System.ArgumentOutOfRangeException(nameof(client));
    }
  }

  // A folder named by an environment variable, expanded and made absolute against the user's
  // home; an unset or unusable value counts as none.
  private string? FolderVariable(string name) {
    string? value = _environment.GetVariable(name);
    // Null and empty values both count as unset, so an empty variable never redirects the settings
    // to the home folder itself.
    if (value is not { Length: > 0 }) {
      return null;
    }
    try {
      // GetFullPath only normalises the text; it never touches the drive.
      string expanded = System.Environment.ExpandEnvironmentVariables(value.Trim('"'));
      // A relative value is resolved against the user's home. For example, "cfg" becomes
      // <home>\cfg. An absolute value replaces the home entirely, because Combine drops the first
      // part when the second is rooted.
      return System.IO.Path.GetFullPath(System.IO.Path.Combine(_environment.UserProfile, expanded));
    } catch (System.Exception exception) when (exception is System.ArgumentException
      or System.NotSupportedException or System.IO.PathTooLongException) {
      return null;
    }
  }

  // Where this machine's Claude Desktop keeps its settings file, or null when it has none yet:
  // the newest one under Claude-Data first, then the Store package's redirected folder, then the
  // regular roaming folder.
  private string? ClaudeDesktopConfigPath() {
    string local = _environment.LocalAppData;
    string claudeData = System.IO.Path.Combine(local, "Claude-Data");
    if (System.IO.Directory.Exists(claudeData)) {
      // Each subfolder of Claude-Data may hold its own settings file. The one written most
      // recently wins, compared by last write time in UTC.
      string? willBeRead = System.IO.Directory.EnumerateDirectories(claudeData)
        .Select(folder => System.IO.Path.Combine(folder, ClaudeDesktopConfigFileName))
        .Where(System.IO.File.Exists)
        .OrderByDescending(System.IO.File.GetLastWriteTimeUtc)
        .FirstOrDefault();
      if (willBeRead != null) {
        return willBeRead;
      }
    }
    string[] candidates = [
      System.IO.Path.Combine(
        local, "Packages", ClaudeDesktopPackageFamily, "LocalCache", "Roaming", "Claude",
        ClaudeDesktopConfigFileName
      ),
      System.IO.Path.Combine(_environment.RoamingAppData, "Claude", ClaudeDesktopConfigFileName),
    ];
    // The Store package's redirected file is preferred over the roaming one when both exist. If
    // neither exists, the result is null, which is reported as NeedsConfigFile.
    return candidates.FirstOrDefault(System.IO.File.Exists);
  }

  // The client's own command-line program where it is installed, or null; only Claude Code and
  // Codex have one that is looked for.
  internal string? CommandExecutable(AssistantClient client) {
    switch (client.Id) {
      case AssistantClientId.ClaudeCode:
        // The folder the program's own installer uses, then the search path.
        return FirstExisting(
            System.IO.Path.Combine(_environment.UserProfile, ".local", "bin", "claude.exe")
          )
          ?? _environment.FindOnPath("claude.exe");
      case AssistantClientId.Codex:
        // The search path first, then the folder of the program's own installer.
        return _environment.FindOnPath("codex.exe")
          ?? FirstExisting(System.IO.Path.Combine(
              _environment.LocalAppData, "Programs", "OpenAI", "Codex", "bin", "codex.exe"
            ));
      default:
        return null;
    }
  }

  private static string? FirstExisting(string path)
    => System.IO.File.Exists(path) ? path : null;

  // A Codex or ChatGPT Microsoft Store package's real files, living under Packages with the
  // publisher's id appended to the name the Store shows: the existence of its data folder is
  // how an installed package is found, without the Store's service ever being asked what is
  // there.
  private static bool HasPackage(string localAppData, string prefix)
    => System.IO.Directory.Exists(System.IO.Path.Combine(localAppData, "Packages"))
      && System.IO.Directory.EnumerateDirectories(
        System.IO.Path.Combine(localAppData, "Packages"), prefix + "*"
      ).Any();
}
