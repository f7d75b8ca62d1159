/*
 * Reads and sets one boolean flag in settings.json under the given user data root. IsOn treats a
 * missing file, a root that isn't an object, an absent property, any value other than the JSON
 * literal true, and any read or parse failure as off. TryTurnOn never creates the file. It
 * rewrites the existing file with the flag set to true and then reports the outcome by reading the
 * file back through IsOn.
 */
using System.Text.Json;
using AlvoZo.App.Services.Assistants.Setup;

namespace AlvoZo.Cli;

internal static class AssistantSwitch
{
    internal const string PropertyName = "AiAssistantsEnabled";

    public static bool IsOn(string userDataRoot)
    {
        try
        {
            string path = Path.Combine(userDataRoot, "settings.json");
            if (!File.Exists(path))
            {
                return false;
            }

            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using JsonDocument document = JsonDocument.Parse(stream, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            // Only the literal true counts. A string "true" or the number 1 reads as off.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(PropertyName, out JsonElement value)
                && value.ValueKind == JsonValueKind.True;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    public static bool TryTurnOn(string userDataRoot)
    {
        string path = Path.Combine(userDataRoot, "settings.json");
        try
        {
            // A missing file makes this return false rather than create a settings file holding
            // only this flag.
            if (!File.Exists(path))
            {
                return false;
            }

            byte[] original = AssistantConfigFile.ReadOrEmpty(path);
            byte[] patched = JsonConfigEditor.SetRootLiteral(original, PropertyName, "true");
            AssistantConfigFile.WriteAtomically(path, patched);
            // Success is judged by re-reading the written file, so a patch that didn't land as a
            // literal true still returns false.
            return IsOn(userDataRoot);
        }
        catch (Exception exception) when (exception is AssistantSetupException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }
}
