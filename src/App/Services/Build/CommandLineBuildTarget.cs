namespace AlvoZo.App.Services.Build;

/// <summary>
/// The targets that calrilio build --target accepts.
/// </summary>
internal enum CommandLineBuildTarget
{
    FiveM,
    Singleplayer
}
