/*
 * Identifies the assistant clients that setup can detect, add to and remove from.
 */
namespace AlvoZo.App.Services.Assistants.Setup;

internal enum AssistantClientId
{
    ClaudeDesktop,
    ClaudeCode,
    Codex,
    Cursor,
    VsCode,
    LmStudio,
    Gemini
}
