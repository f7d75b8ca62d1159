namespace AlvoZo.App.Services.Assistants.Setup;

/// <summary>The outcome of writing one client's config (or of asking, in dry-run).</summary>
internal sealed record AssistantSetupResult(
	AssistantClientStatus Status,
	string? BackupPath,
	bool Changed,
	bool RestartNeeded);
