using System.Collections.Generic;
using System.Linq;

namespace AlvoZo.App.Services.Assistants.Setup;

/// <summary>
/// An AI app AlvoZo can put itself in.
/// </summary>
/// <param name="Id">A constant, never shown.</param>
/// <param name="CommandName">The <c>--client</c> words and <c>@dt/client=</c> value for this app.</param>
/// <param name="DisplayName">What the user is shown.</param>
/// <param name="ContainerKey">The field the app keeps its entries in.</param>
/// <param name="WritesStdioType">True for apps that require <c>"type": "stdio"</c>.</param>
/// <param name="RestartsToLoad">True when the app reads its entries only when it starts.</param>
/// <param name="ProgramNames">Program names to look for in Task Manager. Empty means this can be seen without one.</param>
/// <param name="RewritesConfigWhileRunning">
/// True when the app writes its whole config back over itself once it has started.
/// </param>
/// <remarks>
/// The entry this writes is the same for every one of them except for <see cref="ContainerKey"/>
/// and <see cref="WritesStdioType"/>; that is the entire difference between the apps.
///
/// <see cref="RewritesConfigWhileRunning"/> is a separate fact, and it is not one every app has.
/// An app that only reads its config does not need this, and never has the rule applied.
/// </remarks>
internal sealed record AssistantClient(
	AssistantClientId Id,
	string CommandName,
	string DisplayName,
	string ContainerKey,
	bool WritesStdioType,
	bool RestartsToLoad,
	IReadOnlyList<string> ProgramNames,
	bool RewritesConfigWhileRunning = false)
{
	/// <summary>Every app this knows about.</summary>
	public static IReadOnlyList<AssistantClient> All { get; } = new[] {
		new AssistantClient(AssistantClientId.ClaudeDesktop, "claude-desktop", "Claude Desktop", "mcpServers", false, true, new[] {
			"claude",
		}, RewritesConfigWhileRunning: true),
		new AssistantClient(AssistantClientId.ClaudeCode, "claude-code", "Claude Code", "mcpServers", false, false, System.Array.Empty<string>()),
		new AssistantClient(AssistantClientId.Codex, "codex", "Codex", "mcp_servers", false, true, new[] {
			"ChatGPT", "Codex",
		}),
		new AssistantClient(AssistantClientId.Cursor, "cursor", "Cursor", "mcpServers", false, true, new[] {
			"Cursor",
		}),
		new AssistantClient(AssistantClientId.VsCode, "vscode", "VS Code", "servers", true, false, System.Array.Empty<string>()),
		new AssistantClient(AssistantClientId.LmStudio, "lm-studio", "LM Studio", "mcpServers", false, true, new[] {
			"LM Studio",
		}),
		new AssistantClient(AssistantClientId.Gemini, "gemini", "Gemini CLI", "mcpServers", false, false, System.Array.Empty<string>()),
	};

	/// <summary>Returns a client from its constant.</summary>
	public static AssistantClient Get(AssistantClientId id) =>
		All.First(client => client.Id == id);

	/// <summary>True if its config is TOML rather than JSON.</summary>
	public bool UsesToml => string.Equals(ContainerKey, "mcp_servers", System.StringComparison.Ordinal);

	/// <summary>Finds a client from the words that came after <c>--client</c>.</summary>
	public static AssistantClient? FindByCommandName(string name) =>
		All.FirstOrDefault(client => string.Equals(client.CommandName, name.Trim(), System.StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// True if this program is this AI app rather than another one that shares its image name.
	/// </summary>
	/// <remarks>
	/// The image name has to match first. For Claude Desktop and Codex the path must also
	/// point at the app's own install: Codex is looked for among OpenAI packages under
	/// WindowsApps, Claude Desktop in its package or its own install folder. The other apps
	/// are taken on their image name alone, since where they are installed cannot be
	/// reliably reconstructed.
	/// </remarks>
	public bool IsItsProgram(RunningProgram program)
	{
		// Names are compared case-insensitively, so "Claude" and "claude" both match the "claude"
		// entry.
		if (!ProgramNames.Any(name => string.Equals(name, program.Name, System.StringComparison.OrdinalIgnoreCase)))
			return false;
		// A missing path becomes empty, so the Contains checks below simply fail instead of
		// throwing; Claude Desktop tests the null path itself before reaching them.
		var path = program.Path ?? string.Empty;
		// Only Claude Desktop and Codex narrow the match by path; every other app already matched
		// on its name above.
		return Id switch {
			// An install without a path that can be read is handled the way every other
			// reading is: rather waited out than guessed at.
			AssistantClientId.ClaudeDesktop => program.Path == null ||
				path.Contains(@"\WindowsApps\Claude_", System.StringComparison.OrdinalIgnoreCase) ||
				path.Contains(@"\AnthropicClaude\", System.StringComparison.OrdinalIgnoreCase),
			AssistantClientId.Codex => path.Contains(@"\WindowsApps\OpenAI.", System.StringComparison.OrdinalIgnoreCase),
			_ => true,
		};
	}
}
