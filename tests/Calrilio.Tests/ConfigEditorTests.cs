using System.Text;
using System.Text.Json;
using AlvoZo.App.Services.Assistants.Setup;
using AlvoZo.Cli;

namespace Calrilio.Tests;

public sealed class ConfigEditorTests
{
    /// <summary>
    /// One entry for a fixed path, shared by every test below; only its text is compared, never the
    /// file.
    /// </summary>
    private static readonly AssistantServerEntry Ours = AssistantServerEntry.For("/opt/AlvoZo/calrilio.exe");

    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    private static string Text(byte[]? bytes) => Encoding.UTF8.GetString(bytes!);

    [Fact]
    public void JsonKeepsCommentsByteOrderMarkAndLineEndings()
    {
        // Byte order mark, CRLF endings, a line comment and a trailing comment, all of which the
        // edit must keep.
        var file = Bytes("\uFEFF{\r\n  // mine\r\n  \"mcpServers\": {\r\n    \"other\": { \"command\": \"o\" } // theirs\r\n  }\r\n}\r\n");

        var edited = JsonConfigEditor.SetEntry(file, "mcpServers", "calrilio", Ours, stdioType: false);

        // The byte order mark stays in the first three bytes.
        Assert.Equal([0xEF, 0xBB, 0xBF], edited[..3]);
        var text = Text(edited[3..]);
        Assert.Contains("// mine\r\n", text);
        // The comma needed before the new member goes before "other"'s trailing comment, not after
        // it, where it would be commented out.
        Assert.Contains("\"other\": { \"command\": \"o\" }, // theirs\r\n", text);
        // Once CRLFs are removed no bare LF is left, so the inserted text took the file's own line
        // ending.
        Assert.DoesNotContain("\n", text.Replace("\r\n", string.Empty));
        Assert.True(JsonConfigEditor.ReadEntry(edited, "mcpServers", "calrilio", out _)!.StartsThisCopy("/opt/AlvoZo/calrilio.exe"));
        // Removing the entry again gives back the original text exactly, comma included.
        Assert.Equal(Text(file), Text(JsonConfigEditor.RemoveEntry(edited, "mcpServers", "calrilio")));
    }

    [Fact]
    public void JsonTurnsADisabledEntryBackOnAndKeepsItsOtherMembers()
    {
        var file = Bytes("""{ "mcpServers": { "calrilio": { "command": "/opt/AlvoZo/calrilio.exe", "args": ["mcp"], "enabled": false, "env": { "A": "1" } } } }""");
        // "enabled": false reads as disabled.
        Assert.True(JsonConfigEditor.ReadEntry(file, "mcpServers", "calrilio", out _)!.Disabled);

        // With stdioType the entry gains "type": "stdio"; members the editor does not manage, such
        // as env, survive.
        var edited = JsonConfigEditor.SetEntry(file, "mcpServers", "calrilio", Ours, stdioType: true);

        var entry = JsonConfigEditor.ReadEntry(edited, "mcpServers", "calrilio", out var present)!;
        Assert.True(present);
        Assert.False(entry.Disabled);
        using var document = JsonDocument.Parse(edited);
        var server = document.RootElement.GetProperty("mcpServers").GetProperty("calrilio");
        Assert.Equal("1", server.GetProperty("env").GetProperty("A").GetString());
        Assert.Equal("stdio", server.GetProperty("type").GetString());
    }

    [Fact]
    public void JsonAddsToAnObjectThatHoldsOnlyComments()
    {
        // The object has no member to put a comma after, only a comment that has to stay.
        var file = Bytes("{\n  \"mcpServers\": {\n    // none yet\n  }\n}\n");

        var edited = Text(JsonConfigEditor.SetEntry(file, "mcpServers", "calrilio", Ours, stdioType: false));

        Assert.Contains("// none yet", edited);
        Assert.NotNull(JsonConfigEditor.ReadEntry(Bytes(edited), "mcpServers", "calrilio", out _));
    }

    [Fact]
    public void JsonRemovesTheLastMemberWithoutLeavingATrailingComma()
    {
        var file = Bytes("""{ "mcpServers": { "other": { "command": "o" }, "calrilio": { "command": "c" } }, "theme": 1 }""");

        // Removing the last member must also drop the comma before it; JsonDocument.Parse rejects
        // trailing commas by default.
        var edited = JsonConfigEditor.RemoveEntry(file, "mcpServers", "calrilio")!;

        using var document = JsonDocument.Parse(edited);
        Assert.Equal(["other"], document.RootElement.GetProperty("mcpServers").EnumerateObject().Select(member => member.Name));
        // Null means there was nothing to remove, so nothing needs writing.
        Assert.Null(JsonConfigEditor.RemoveEntry(edited, "mcpServers", "calrilio"));
    }

    [Fact]
    public void JsonRefusesANameWrittenTwice()
    {
        var file = Bytes("""{ "mcpServers": { "calrilio": { "command": "a" }, "calrilio": { "command": "b" } } }""");

        // A duplicated name is refused as Unsupported instead of one copy being picked.
        var refusal = Assert.Throws<AssistantSetupException>(() => JsonConfigEditor.SetEntry(file, "mcpServers", "calrilio", Ours, false));

        Assert.Equal((AssistantSetupFailure.Unsupported, "'calrilio' is written twice."), (refusal.Failure, refusal.Detail));
    }

    [Fact]
    public void TomlRefusesWhatItCannotChangeLosslessly()
    {
        var inline = Assert.Throws<AssistantSetupException>(() =>
            TomlConfigEditor.SetEntry(Bytes("mcp_servers = { calrilio = { command = \"x\" } }\n"), "calrilio", Ours));
        Assert.Equal(AssistantSetupFailure.Unsupported, inline.Failure);

        var twice = Assert.Throws<AssistantSetupException>(() =>
            TomlConfigEditor.ReadEntry(Bytes("[mcp_servers.calrilio]\ncommand = 'a'\n\n[mcp_servers.calrilio]\ncommand = 'b'\n"), "calrilio", out _));
        Assert.Equal((AssistantSetupFailure.Malformed, "line 4: The table [mcp_servers.calrilio] is written twice."), (twice.Failure, twice.Detail));
    }

    [Fact]
    public void TomlRewritesAMultiLineArgsValueAsOneLine()
    {
        var file = Bytes("[mcp_servers.calrilio]\ncommand = 'old'\nargs = [\n  \"serve\", # why\n  \"--port\",\n]\nenv = { A = \"1\" }\n");

        var edited = Text(TomlConfigEditor.SetEntry(file, "calrilio", Ours));

        // The multi-line args, comment included, collapse to one line; command becomes a literal
        // string; env is kept as written.
        Assert.Equal("[mcp_servers.calrilio]\ncommand = '/opt/AlvoZo/calrilio.exe'\nargs = [\"mcp\"]\nenv = { A = \"1\" }\n", edited);
    }

    [Fact]
    public void TomlRemovalLeavesNoDoubledBlankLine()
    {
        var file = Bytes("model = 'o4'\n\n[mcp_servers.calrilio]\ncommand = 'c'\n\n[mcp_servers.calrilio.env]\nA = '1'\n\n[mcp_servers.other]\ncommand = 'o'\n");

        // The entry's table and its env subtable go together, along with one of the blank lines
        // around them.
        Assert.Equal("model = 'o4'\n\n[mcp_servers.other]\ncommand = 'o'\n", Text(TomlConfigEditor.RemoveEntry(file, "calrilio")));
    }

    [Fact]
    public void TheSwitchIsOnOnlyForTheLiteralTrue()
    {
        var folder = Directory.CreateTempSubdirectory("calrilio-switch").FullName;
        var settings = Path.Combine(folder, "settings.json");
        try
        {
            // Without a settings file nothing is created and the switch counts as not turned on.
            Assert.False(AssistantSwitch.TryTurnOn(folder));
            Assert.False(File.Exists(settings));

            // A string "true", a non-object root and truncated JSON all count as off.
            foreach (var off in new[] { """{ "AiAssistantsEnabled": "true" }""", "[true]", "{ \"AiAssistantsEnabled\": tru" })
            {
                File.WriteAllText(settings, off);
                Assert.False(AssistantSwitch.IsOn(folder));
            }

            // The truncated file left by the loop is not overwritten.
            Assert.False(AssistantSwitch.TryTurnOn(folder));
            File.WriteAllText(settings, "{\n  // mine\n  \"AiAssistantsEnabled\": false\n}\n");
            // Only the value changes; the comment and layout stay.
            Assert.True(AssistantSwitch.TryTurnOn(folder));
            Assert.Equal("{\n  // mine\n  \"AiAssistantsEnabled\": true\n}\n", File.ReadAllText(settings));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
