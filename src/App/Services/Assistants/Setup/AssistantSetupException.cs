namespace AlvoZo.App.Services.Assistants.Setup;

/// <summary>
/// Why one AI app's settings were not read or changed. McpSetupCommand.Failed words its message
/// by <see cref="Failure"/> and prints <see cref="Detail"/>.
/// </summary>
internal sealed class AssistantSetupException : Exception
{
    /// <param name="failure">The kind of failure.</param>
    /// <param name="detail">What went wrong, shown to the user as it is.</param>
    /// <param name="inner">The exception behind it, when there is one.</param>
    /// <param name="line">The one-based line of the settings file, when the detail names one; the detail already says it.</param>
    public AssistantSetupException(AssistantSetupFailure failure, string detail, Exception? inner = null, int? line = null)
        : base(detail, inner)
    {
        Failure = failure;
        Detail = detail;
    }

    public AssistantSetupFailure Failure { get; }

    public string Detail { get; }
}
