namespace AlvoZo.App.Services.Assistants.Setup;

/// <summary>
/// The route a client's entry is added through.
/// </summary>
internal enum AssistantSetupRoute
{
    /// <summary>
    /// A JSON settings file.
    /// </summary>
    JsonFile,

    /// <summary>
    /// A TOML settings file.
    /// </summary>
    TomlFile,

    /// <summary>
    /// The client's own command.
    /// </summary>
    Command
}
