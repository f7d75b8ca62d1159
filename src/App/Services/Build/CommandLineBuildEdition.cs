namespace AlvoZo.App.Services.Build;

/// <summary>
/// The FiveM editions that calrilio build --edition accepts.
/// </summary>
internal enum CommandLineBuildEdition
{
    Legacy,
    Enhanced,
    Both
}
