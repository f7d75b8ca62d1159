namespace AlvoZo.App.Services.Assistants.Setup;

/// <summary>What one client's config currently says, and what Apply would do.</summary>
/// <remarks>
/// This is the single source of truth for the UI: it never announces a state that was not
/// just read back from the file itself.
///
/// <see cref="MustQuitFirst"/> is not part of <see cref="State"/> because the two are not
/// the same question. <see cref="State"/> is whether the config names a AlvoZo
/// and where it points — a fact about the file. <see cref="MustQuitFirst"/> is a fact
/// about <em>this app</em>: some apps read their config once, while they start, and then
/// write the whole config back over themselves, so any edit made to them while they are
/// running is not merely unseen, it is destroyed shortly afterwards.
/// Overloading <see cref="State"/> with it would mean a client that is genuinely set up
/// could not say so, which is the one thing the UI must never say wrongly.
/// </remarks>
internal sealed record AssistantClientStatus(
	AssistantClient Client,
	AssistantClientState State,
	AssistantSetupRoute Route,
	string ConfigPath,
	string EntryCommand,
	AssistantSetupException? Problem = null)
{
	/// <summary>True if the app is installed at all.</summary>
	public bool Found => State != AssistantClientState.NotFound;

	/// <summary>
	/// True if its config must not be written while it is running.
	/// </summary>
	public bool MustQuitFirst { get; init; }

	/// <summary>True if it has an entry, whichever kind that entry is.</summary>
	public bool HasEntry => State is AssistantClientState.Added or AssistantClientState.NeedsRestart or AssistantClientState.OtherCopy or AssistantClientState.Moved or AssistantClientState.Disabled;
}
