/*
 * Reads and edits one named entry inside a container object at the root of a JSON configuration
 * file, working on raw UTF-8 bytes. Each public method removes any byte order mark and runs
 * ParseRoot, which records byte offsets (JsonObjectSpan, JsonMemberSpan) for the root, the
 * container and the entry only. The write methods turn each change into Splice records against
 * those offsets and Apply rebuilds the bytes in one pass. Indentation and line endings for
 * inserted text come from the surrounding text through LineIndent, IndentUnit, MemberIndent and
 * NewlineOf. Every write is parsed again and checked for the expected member before the byte order
 * mark is put back.
 */
using System.Buffers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace AlvoZo.App.Services.Assistants.Setup;

/// <summary>
/// Locates and rewrites one server entry in a JSON configuration file.
/// </summary>
/// <remarks>
/// The file is scanned with <see cref="Utf8JsonReader"/>, skipping whole members
/// with <c>Skip</c>. An edit is a byte splice at a member's value span;
/// everything outside that span — comments, layout, the layout's line endings,
/// the byte order mark — is left exactly as written.
/// </remarks>
internal static class JsonConfigEditor
{
    /// <summary>
    /// The three-byte UTF-8 byte order mark, removed before parsing and prepended again to results
    /// when the input started with it.
    /// </summary>
    private static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];

    /// <summary>
    /// Comments come back as Comment tokens rather than being dropped; ReadSignificant and
    /// ParseRoot's trailing loop step over them.
    /// </summary>
    private static readonly JsonReaderOptions ReaderOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Allow,
        MaxDepth = 256
    };

    /// <summary>
    /// Reads the entry a file holds under the container.
    /// </summary>
    public static AssistantServerEntry? ReadEntry(byte[] file, string containerKey, string name, out bool present)
    {
        // Offsets in the spans below are relative to this BOM-less text, so the value slice must
        // be cut from it and not from the original file.
        var text = WithoutBom(file);
        present = false;
        // When the container key is absent or its value is not an object, Container yields null
        // and the result is "not present".
        var container = Container(ParseRoot(text, containerKey, name), containerKey);
        var member = container is null ? null : Member(container, name);
        if (member is null)
        {
            return null;
        }

        // Present is set as soon as the name exists, even when its value turns out not to be a
        // usable object.
        present = true;
        // Only the entry's value bytes are parsed, so a fault elsewhere in the file does not
        // affect this read once ParseRoot has accepted it.
        var span = text.AsMemory(member.ValueStart, member.ValueEnd - member.ValueStart);
        try
        {
            using var document = JsonDocument.Parse(span, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
            var root = document.RootElement;
            // A value that is not an object, or has no string "command", still counts as present
            // but yields an entry with an empty command and no arguments.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("command", out var command)
                || command.ValueKind != JsonValueKind.String)
            {
                return new AssistantServerEntry(string.Empty, []);
            }

            // String arguments keep their decoded value; any other element, such as a number, is
            // kept as its raw JSON text, so 5 becomes "5" and true becomes "true".
            var arguments = root.TryGetProperty("args", out var args) && args.ValueKind == JsonValueKind.Array
                ? args.EnumerateArray()
                    .Select(argument => argument.ValueKind == JsonValueKind.String
                        ? argument.GetString() ?? string.Empty
                        : argument.GetRawText())
                    .ToArray()
                : Array.Empty<string>();
            // Either spelling switches the entry off: "disabled": true or "enabled": false. Any
            // other value, or neither member, leaves it enabled.
            var disabled =
                (root.TryGetProperty("disabled", out var disabledFlag) && disabledFlag.ValueKind == JsonValueKind.True)
                || (root.TryGetProperty("enabled", out var enabledFlag) && enabledFlag.ValueKind == JsonValueKind.False);
            return new AssistantServerEntry(command.GetString() ?? string.Empty, arguments) { Disabled = disabled };
        }
        catch (JsonException exception)
        {
            throw Malformed(exception);
        }
    }

    /// <summary>
    /// Writes the entry, creating the container, the file and any object on the
    /// way.
    /// </summary>
    public static byte[] SetEntry(
        byte[] file,
        string containerKey,
        string name,
        AssistantServerEntry entry,
        bool stdioType)
    {
        var bom = HasBom(file);
        var text = WithoutBom(file);
        // Taken once from the whole file so that every inserted line uses the line ending the file
        // already has.
        var newline = NewlineOf(text);
        var root = ParseRoot(text, containerKey, name);
        // ParseRoot returns null both for blank text and for text made only of comments; only the
        // blank case may be replaced by a new file.
        if (root is null && !OnlyWhitespace(text, 0, text.Length))
        {
            throw new AssistantSetupException(AssistantSetupFailure.Unsupported,
                "The file holds only comments.");
        }

        // Blank file: the whole document is built from scratch with two-space indentation.
        if (root is null)
        {
            var created =
                "{" + newline +
                "  " + Quote(containerKey) + ": {" + newline +
                "    " + Quote(name) + ": " + FormatEntry(entry, stdioType, "    ", "  ", newline) + newline +
                "  }" + newline +
                "}" + newline;
            return Finish(bom, Encoding.UTF8.GetBytes(created), containerKey, name);
        }

        // Indent step for new levels, for example a tab when the first root member is indented
        // with a tab under an unindented brace.
        var unit = IndentUnit(text, root);
        var container = Container(root, containerKey);
        var edits = new List<Splice>();
        if (container is null)
        {
            // The key exists but was not captured as an object (an array, string or null), and
            // replacing it would lose that value.
            if (Member(root, containerKey) is not null)
            {
                throw new AssistantSetupException(AssistantSetupFailure.Unsupported,
                    "'" + containerKey + "' is not an object.");
            }

            // Adds the container to the root as a new member holding the single entry, indented
            // one unit deeper than the root members.
            var rootIndent = MemberIndent(text, root, string.Empty, unit);
            var value =
                "{" + newline +
                rootIndent + unit + Quote(name) + ": " + FormatEntry(entry, stdioType, rootIndent + unit, unit, newline) + newline +
                rootIndent + "}";
            AddMember(text, root, string.Empty, rootIndent, Quote(containerKey) + ": " + value, newline, edits);
        }
        else
        {
            var existing = Member(container, name);
            if (existing is not null)
            {
                // Keeps the entry's own indentation when its name starts a line; otherwise falls
                // back to the indentation the container's members would get.
                var entryIndent = LineIndent(text, existing.NameStart) ?? MemberIndent(
                    text, container, ContainerIndent(text, root, containerKey), unit);
                // An existing object is patched member by member so that members this code does
                // not write survive.
                if (existing.Object is { } serverObject)
                {
                    UpdateMembers(text, serverObject, entryIndent, unit, newline,
                        EntryMembers(entry, stdioType), edits);
                }
                else
                {
                    // A non-object value, such as a string or null, is replaced whole with a
                    // freshly formatted entry.
                    edits.Add(new Splice(existing.ValueStart, existing.ValueEnd,
                        FormatEntry(entry, stdioType, entryIndent, unit, newline)));
                }
            }
            else
            {
                // The new entry is appended after the container's last member, matching the first
                // member's indentation.
                var containerIndent = ContainerIndent(text, root, containerKey);
                var memberIndent = MemberIndent(text, container, containerIndent, unit);
                AddMember(text, container, containerIndent, memberIndent,
                    Quote(name) + ": " + FormatEntry(entry, stdioType, memberIndent, unit, newline), newline, edits);
            }
        }

        // Finish rejects the result unless it parses and holds the entry under the container.
        return Finish(bom, Apply(text, edits), containerKey, name);
    }

    /// <summary>
    /// Sets a root member to the literal text given, replacing its value when it
    /// is already present or adding the member when it is not.
    /// </summary>
    public static byte[] SetRootLiteral(byte[] file, string name, string literal)
    {
        var bom = HasBom(file);
        var text = WithoutBom(file);
        var newline = NewlineOf(text);
        // Empty names capture nothing below the root, so only root members are recorded.
        var root = ParseRoot(text, string.Empty, string.Empty);
        if (root is null)
        {
            throw new AssistantSetupException(AssistantSetupFailure.Unsupported, "The file is empty.");
        }

        var edits = new List<Splice>();
        var existing = Member(root, name);
        if (existing is not null)
        {
            // The literal is spliced in unchanged; the caller supplies valid JSON text, quoted if
            // it is a string.
            edits.Add(new Splice(existing.ValueStart, existing.ValueEnd, literal));
        }
        else
        {
            var unit = IndentUnit(text, root);
            AddMember(text, root, string.Empty, MemberIndent(text, root, string.Empty, unit),
                Quote(name) + ": " + literal, newline, edits);
        }

        var result = Apply(text, edits);
        // The re-parse confirms the edited text is still valid and that the member is now present;
        // it does not compare the value.
        var reparsed = Check(result, string.Empty);
        if (reparsed is null || Member(reparsed, name) is null)
        {
            throw new InvalidOperationException("The edited file did not hold the value.");
        }

        // The byte order mark is restored only when the input had one.
        return bom ? [.. Utf8Bom, .. result] : result;
    }

    /// <summary>
    /// Removes a server entry, or returns <see langword="null"/> when it is not
    /// present. Whatever else the file holds is left alone, and an empty container
    /// is left in place.
    /// </summary>
    public static byte[]? RemoveEntry(byte[] file, string containerKey, string name)
    {
        var bom = HasBom(file);
        var text = WithoutBom(file);
        var root = ParseRoot(text, containerKey, name);
        var container = Container(root, containerKey);
        var member = container is null ? null : Member(container, name);
        if (container is null || member is null)
        {
            return null;
        }

        var edits = new List<Splice>();
        // Position in file order, used to find the next member and, for the last member, the
        // previous one.
        var index = container.Members.IndexOf(member);
        // Looks for the comma after the entry, stopping at the next member's name or at the
        // closing brace, so a trailing comma on the last member is found too.
        var comma = FindComma(text, member.ValueEnd, index + 1 < container.Members.Count
            ? container.Members[index + 1].NameStart
            : container.Close);
        // The container collapses to "{}" only when nothing but whitespace surrounds the member
        // and its comma; if comments sit inside, they are kept and only the member is removed.
        var onlyMember = container.Members.Count == 1
                         && OnlyWhitespaceOutside(text, container, member.NameStart, comma >= 0 ? comma + 1 : member.ValueEnd);
        if (onlyMember)
        {
            // Replaces everything from the opening brace through the closing brace.
            edits.Add(new Splice(container.Open, container.Close + 1, "{}"));
        }
        else if (comma >= 0)
        {
            // The comma after the entry is removed together with it, so the neighbours stay
            // correctly separated.
            edits.Add(LineAwareDeletion(text, member.NameStart, comma + 1));
        }
        else if (index == 0)
        {
            // The reader rejects members with no comma between them, so a first member with no
            // comma after it is also the last; it is alone with comments here.
            edits.Add(LineAwareDeletion(text, member.NameStart, member.ValueEnd));
        }
        else
        {
            var previous = container.Members[index - 1];
            // The last member with no trailing comma: the comma after the previous value has to go
            // as well, or a trailing comma would be left behind.
            var preceding = FindComma(text, previous.ValueEnd, member.NameStart);
            if (preceding < 0)
            {
                throw new AssistantSetupException(AssistantSetupFailure.Malformed,
                    "A comma is missing before '" + name + "'.");
            }

            // Two separate splices because the comma and the member may lie on different lines,
            // each removed on its own.
            edits.Add(new Splice(preceding, preceding + 1, string.Empty));
            edits.Add(LineAwareDeletion(text, member.NameStart, member.ValueEnd));
        }

        var result = Apply(text, edits);
        // Verifies the result still parses and that the entry is gone from the container.
        var remainingContainer = Container(Check(result, containerKey), containerKey);
        if (remainingContainer is not null && Member(remainingContainer, name) is not null)
        {
            throw new InvalidOperationException("The entry was still present after removing it.");
        }

        return bom ? [.. Utf8Bom, .. result] : result;
    }

    internal static AssistantSetupException Malformed(JsonException exception)
    {
        var line = (exception.LineNumber ?? 0) + 1;
        var column = (exception.BytePositionInLine ?? 0) + 1;
        var position = $"line {line}, column {column}";
        return new AssistantSetupException(
            AssistantSetupFailure.Malformed, position, exception, (int)line);
    }

    /// <summary>
    /// Final step of SetEntry: re-parses the edited bytes, requires the entry under the container,
    /// then restores the byte order mark if needed.
    /// </summary>
    private static byte[] Finish(bool bom, byte[] result, string containerKey, string name)
    {
        var parsed = Container(Check(result, containerKey), containerKey);
        if (parsed is null || Member(parsed, name) is null)
        {
            throw new InvalidOperationException("The edited configuration did not hold the entry.");
        }

        return bom ? [.. Utf8Bom, .. result] : result;
    }

    /// <summary>
    /// Re-parses edited output; a parse failure is rethrown as InvalidOperationException instead of
    /// as an AssistantSetupException.
    /// </summary>
    private static JsonObjectSpan? Check(byte[] result, string containerKey)
    {
        try
        {
            return ParseRoot(result, containerKey, string.Empty);
        }
        catch (AssistantSetupException exception)
        {
            throw new InvalidOperationException("The edited configuration did not parse.", exception);
        }
    }

    /// <summary>
    /// Name and JSON literal pairs that UpdateMembers writes into an existing entry, in the same
    /// order FormatEntry uses: optional type, command, args.
    /// </summary>
    private static List<(string Name, string Literal)> EntryMembers(AssistantServerEntry entry, bool stdioType)
    {
        var members = new List<(string, string)>();
        if (stdioType)
        {
            members.Add(("type", Quote("stdio")));
        }

        members.Add(("command", Quote(entry.Command)));
        members.Add(("args", "[" + string.Join(", ", entry.Args.Select(Quote)) + "]"));
        return members;
    }

    /// <summary>
    /// Patches an existing entry object in place. Members that are present get their values
    /// replaced; missing ones are joined into one block and appended through a single AddMember
    /// call. Other members are untouched.
    /// </summary>
    private static void UpdateMembers(
        byte[] text,
        JsonObjectSpan server,
        string serverIndent,
        string unit,
        string newline,
        List<(string Name, string Literal)> wanted,
        List<Splice> edits)
    {
        // Each missing member is kept as ready text, for example "args": ["-y"], to be joined with
        // a comma, newline and indent.
        var missing = new List<string>();
        foreach (var (memberName, literal) in wanted)
        {
            var member = Member(server, memberName);
            if (member is not null)
            {
                edits.Add(new Splice(member.ValueStart, member.ValueEnd, literal));
            }
            else
            {
                missing.Add(Quote(memberName) + ": " + literal);
            }
        }

        // An entry that was switched off is switched back on through whichever
        // flag it carries.
        var disabled = Member(server, "disabled");
        // Each of these splices covers a different member, so none overlaps the value replacements
        // above.
        if (disabled is not null)
        {
            edits.Add(new Splice(disabled.ValueStart, disabled.ValueEnd, "false"));
        }

        var enabled = Member(server, "enabled");
        if (enabled is not null)
        {
            edits.Add(new Splice(enabled.ValueStart, enabled.ValueEnd, "true"));
        }

        // The missing members are passed as one member string, so AddMember handles commas and
        // placement once for all of them.
        if (missing.Count > 0)
        {
            var indent = MemberIndent(text, server, serverIndent, unit);
            AddMember(
                text, server, serverIndent, indent, string.Join("," + newline + indent, missing), newline, edits);
        }
    }

    /// <summary>
    /// Appends member text after the target's last member, or into an empty target. A trailing
    /// comma after the old last member is kept, and the new text ends with one too.
    /// </summary>
    private static void AddMember(
        byte[] text,
        JsonObjectSpan target,
        string targetIndent,
        string indent,
        string member,
        string newline,
        List<Splice> edits)
    {
        // Empty object: if its braces hold only whitespace, the whole object is rewritten over
        // several lines and the closing brace is aligned with targetIndent.
        if (target.Members.Count == 0)
        {
            if (OnlyWhitespace(text, target.Open + 1, target.Close))
            {
                edits.Add(new Splice(
                    target.Open, target.Close + 1,
                    "{" + newline + indent + member + newline + targetIndent + "}"));
            }
            else
            {
                // Comments inside an empty object are kept by inserting right after the opening
                // brace instead of replacing the braces.
                edits.Add(new Splice(target.Open + 1, target.Open + 1, newline + indent + member));
            }

            return;
        }

        // The last member recorded in file order.
        var last = target.Members[^1];
        var comma = FindComma(text, last.ValueEnd, target.Close);
        // Lets the new member go after any comment that ends the last member's line, so that
        // comment stays on the line it was written on.
        var lineEnd = LineEndAfter(text, last.ValueEnd, target.Close);
        if (comma < 0)
        {
            // No separator yet: a comma goes directly after the last value, ahead of any comment
            // on the line.
            edits.Add(new Splice(last.ValueEnd, last.ValueEnd, ","));
        }

        // Example: for "a": 1 // x followed by a newline, with no comma, the comma goes after 1
        // and the member goes before that newline. With "a": 1, the member goes right after the
        // comma.
        var insertAt = comma >= 0 && (lineEnd is not { } end || comma > end) ? comma + 1 : lineEnd ?? last.ValueEnd;
        // When both splices fall at the same position, Apply keeps the order they were added in,
        // so the comma comes before the new text.
        edits.Add(new Splice(insertAt, insertAt, newline + indent + member + (comma >= 0 ? "," : string.Empty)));
    }

    /// <summary>
    /// Builds a new entry object over several lines: members one unit deeper than indent, closing
    /// brace at indent. The optional type member comes first.
    /// </summary>
    private static string FormatEntry(
        AssistantServerEntry entry, bool stdioType, string indent, string unit, string newline)
    {
        var member = indent + unit;
        var members = new List<string>();
        if (stdioType)
        {
            members.Add(member + "\"type\": \"stdio\"");
        }

        members.Add(member + "\"command\": " + Quote(entry.Command));
        members.Add(member + "\"args\": [" + string.Join(", ", entry.Args.Select(Quote)) + "]");
        return "{" + newline + string.Join("," + newline, members) + newline + indent + "}";
    }

    /// <summary>
    /// Writes a JSON string literal with quotes; relaxed escaping leaves non-ASCII letters and
    /// characters such as &lt; and &amp; unescaped.
    /// </summary>
    internal static string Quote(string value) =>
        JsonSerializer.Serialize(value, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    // ----- Parsing ----------------------------------------------------------------

    private static JsonObjectSpan? ParseRoot(byte[] text, string containerKey, string entryName)
    {
        // Blank input is reported as null rather than as an error, so callers can treat it as a
        // file to create.
        if (OnlyWhitespace(text, 0, text.Length))
        {
            return null;
        }

        // Invalid UTF-8 is rejected up front with its own message.
        if (!Utf8.IsValid(text))
        {
            throw new AssistantSetupException(AssistantSetupFailure.Malformed, "The file is not UTF-8 text.");
        }

        var reader = new Utf8JsonReader(text, ReaderOptions);
        try
        {
            // Null here means the text held only comments.
            if (!ReadSignificant(ref reader))
            {
                return null;
            }

            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new AssistantSetupException(AssistantSetupFailure.Unsupported,
                    "The file does not hold a JSON object.");
            }

            // Only two objects are read member by member: the root member named containerKey, and
            // inside it the member named entryName. Every other object or array is skipped whole.
            var root = ReadObject(ref reader, (name, depth) =>
                depth == 0
                    ? string.Equals(name, containerKey, StringComparison.Ordinal)
                    : depth == 1 && string.Equals(name, entryName, StringComparison.Ordinal), 0);
            // After the root object, only comments may follow.
            while (reader.Read())
            {
                if (reader.TokenType != JsonTokenType.Comment)
                {
                    throw new AssistantSetupException(AssistantSetupFailure.Malformed,
                        "Text follows the end of the JSON object.");
                }
            }

            return root;
        }
        catch (JsonException exception)
        {
            throw Malformed(exception);
        }
    }

    /// <summary>
    /// Records the offsets of one object and its members, with the reader on its StartObject.
    /// Objects chosen by captureChild are read recursively; other values are skipped. Returns with
    /// the reader on the matching EndObject.
    /// </summary>
    private static JsonObjectSpan ReadObject(
        ref Utf8JsonReader reader, Func<string, int, bool> captureChild, int depth)
    {
        // Open is the offset of the opening brace.
        var span = new JsonObjectSpan((int)reader.TokenStartIndex);
        while (true)
        {
            if (!ReadSignificant(ref reader))
            {
                throw new AssistantSetupException(AssistantSetupFailure.Malformed,
                    "The JSON object is not closed.");
            }

            if (reader.TokenType == JsonTokenType.EndObject)
            {
                span.Close = (int)reader.TokenStartIndex;
                return span;
            }

            // After a value or the opening brace, the next significant token is either EndObject
            // or a property name.
            var name = reader.GetString() ?? string.Empty;
            var nameStart = (int)reader.TokenStartIndex;
            if (!ReadSignificant(ref reader))
            {
                throw new AssistantSetupException(AssistantSetupFailure.Malformed, "A JSON value is missing.");
            }

            var valueStart = (int)reader.TokenStartIndex;
            JsonObjectSpan? child = null;
            int valueEnd;
            // captureChild is called only for object values, so a captured name holding an array
            // or a scalar gets no child and Container treats it as absent.
            if (reader.TokenType == JsonTokenType.StartObject && captureChild(name, depth))
            {
                child = ReadObject(ref reader, captureChild, depth + 1);
                valueEnd = child.Close + 1;
            }
            else if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
            {
                // Skip leaves the reader on the matching closing token, so ValueEnd falls one byte
                // after the closing bracket or brace.
                reader.Skip();
                valueEnd = (int)reader.TokenStartIndex + 1;
            }
            else
            {
                // For a scalar, ValueEnd is the reader's position right after the token, which
                // includes a string's closing quote.
                valueEnd = (int)reader.BytesConsumed;
            }

            span.Members.Add(new JsonMemberSpan(name, nameStart, valueStart, valueEnd, child));
        }
    }

    /// <summary>
    /// Advances to the next token that is not a comment; false means the input ended.
    /// </summary>
    private static bool ReadSignificant(ref Utf8JsonReader reader)
    {
        while (reader.Read())
        {
            if (reader.TokenType != JsonTokenType.Comment)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Null when the root is null, the key is absent, or its value is not a captured object.
    /// </summary>
    private static JsonObjectSpan? Container(JsonObjectSpan? root, string containerKey) =>
        root is null ? null : Member(root, containerKey)?.Object;

    /// <summary>
    /// Ordinal, case-sensitive lookup. A name written twice in the same object is refused, so no
    /// edit is ever aimed at just one of two copies.
    /// </summary>
    private static JsonMemberSpan? Member(JsonObjectSpan target, string name)
    {
        var occurrences = target.Members.Where(member => string.Equals(member.Name, name, StringComparison.Ordinal)).ToArray();
        if (occurrences.Length > 1)
        {
            throw new AssistantSetupException(AssistantSetupFailure.Unsupported,
                "'" + name + "' is written twice.");
        }

        return occurrences.FirstOrDefault();
    }

    /// <summary>
    /// Indentation of the container's name when it starts a line; otherwise empty.
    /// </summary>
    private static string ContainerIndent(byte[] text, JsonObjectSpan root, string containerKey)
    {
        var member = Member(root, containerKey);
        return member is null ? string.Empty : LineIndent(text, member.NameStart) ?? string.Empty;
    }

    /// <summary>
    /// Reuses the first member's indentation; an empty target, or one whose first member shares a
    /// line with other text, gets targetIndent plus one unit.
    /// </summary>
    private static string MemberIndent(byte[] text, JsonObjectSpan target, string targetIndent, string unit)
    {
        var first = target.Members.Count > 0 ? LineIndent(text, target.Members[0].NameStart) : null;
        return first ?? targetIndent + unit;
    }

    /// <summary>
    /// Learns the indent step only from a root brace with no indentation and a first member that
    /// starts its own indented line; anything else falls back to two spaces.
    /// </summary>
    private static string IndentUnit(byte[] text, JsonObjectSpan root)
    {
        var first = root.Members.Count > 0 ? LineIndent(text, root.Members[0].NameStart) : null;
        if (first is not null)
        {
            var rootIndent = LineIndent(text, root.Open) ?? string.Empty;
            if (first.Length > 0 && rootIndent.Length == 0)
            {
                return first;
            }
        }

        return "  ";
    }

    /// <summary>
    /// Returns the spaces and tabs before position when they are all that precede it on its line,
    /// or null when other text comes first. At the very start of the text the result may be empty.
    /// </summary>
    private static string? LineIndent(byte[] text, int position)
    {
        var start = position;
        while (start > 0 && text[start - 1] is (byte)' ' or (byte)'\t')
        {
            start--;
        }

        // Only '\n' is checked before the indentation, which also covers CRLF files because '\r'
        // comes before '\n'.
        return start == 0 || text[start - 1] == (byte)'\n' ? Encoding.ASCII.GetString(text, start, position - start) : null;
    }

    /// <summary>
    /// Finds the first comma in [start, end) while stepping over line and block comments, so a
    /// comma inside a comment is not mistaken for a separator. Returns -1 when there is none.
    /// </summary>
    private static int FindComma(byte[] text, int start, int end)
    {
        for (var index = start; index < end; index++)
        {
            var value = text[index];
            if (value == (byte)',')
            {
                return index;
            }

            // A slash is treated as a comment start only when the next byte is also inside the
            // range.
            if (value == (byte)'/' && index + 1 < end)
            {
                if (text[index + 1] == (byte)'/')
                {
                    while (index < end && text[index] != (byte)'\n')
                    {
                        index++;
                    }

                    continue;
                }

                if (text[index + 1] == (byte)'*')
                {
                    index += 2;
                    while (index + 1 < end && (text[index] != (byte)'*' || text[index + 1] != (byte)'/'))
                    {
                        index++;
                    }

                    // Moves to the '/' of the comment close; the loop increment then steps past
                    // it.
                    index++;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// The position where the line holding a member's value ends, when only whitespace,
    /// commas and comments sit between that value and the end of the line.
    /// </summary>
    private static int? LineEndAfter(byte[] text, int start, int end)
    {
        // Example: in "1, // note" followed by a newline, the scan passes the comma, space and
        // comment and returns the newline's offset.
        var position = start;
        while (position < end)
        {
            var value = text[position];
            if (value is (byte)'\n' or (byte)'\r')
            {
                return position;
            }

            if (value is (byte)' ' or (byte)'\t' or (byte)',')
            {
                position++;
                continue;
            }

            if (value == (byte)'/' && position + 1 < end && text[position + 1] == (byte)'/')
            {
                while (position < end && text[position] is not ((byte)'\n' or (byte)'\r'))
                {
                    position++;
                }

                continue;
            }

            // A block comment that runs onto the next line means the value's line cannot be taken
            // as ending here.
            if (value == (byte)'/' && position + 1 < end && text[position + 1] == (byte)'*')
            {
                var close = position + 2;
                while (close + 1 < end && (text[close] != (byte)'*' || text[close + 1] != (byte)'/'))
                {
                    if (text[close] == (byte)'\n')
                    {
                        return null;
                    }

                    close++;
                }

                position = close + 2;
                continue;
            }

            return null;
        }

        return null;
    }

    /// <summary>
    /// Deletes [start, end). When the range has only spaces or tabs before it on its line and only
    /// spaces or tabs after it up to the line end, the whole line and its line break go with it;
    /// otherwise only the range is removed.
    /// </summary>
    private static Splice LineAwareDeletion(byte[] text, int start, int end)
    {
        var after = end;
        while (after < text.Length && text[after] is (byte)' ' or (byte)'\t')
        {
            after++;
        }

        // The end of the text counts as an end of line.
        var deletedLine = after >= text.Length || text[after] is (byte)'\n' or (byte)'\r';

        var before = start;
        while (before > 0 && text[before - 1] is (byte)' ' or (byte)'\t')
        {
            before--;
        }

        // Example: "  \"a\": 1,\n" with the range covering "\"a\": 1," removes all those bytes
        // including the newline; "x, \"a\": 1," keeps the line and removes only the range.
        var beginningOfLine = before == 0 || text[before - 1] == (byte)'\n';
        if (!deletedLine || !beginningOfLine)
        {
            return new Splice(start, end, string.Empty);
        }

        // A CRLF line ending is removed as a pair.
        if (after < text.Length && text[after] == (byte)'\r')
        {
            after++;
        }

        if (after < text.Length && text[after] == (byte)'\n')
        {
            after++;
        }

        return new Splice(before, after, string.Empty);
    }

    /// <summary>
    /// True when the object's inside, between the braces, holds only whitespace apart from [start,
    /// end).
    /// </summary>
    private static bool OnlyWhitespaceOutside(byte[] text, JsonObjectSpan target, int start, int end) =>
        OnlyWhitespace(text, target.Open + 1, start) && OnlyWhitespace(text, end, target.Close);

    /// <summary>
    /// Whitespace is space, tab, CR and LF only; comments count as content. An empty range is true.
    /// </summary>
    private static bool OnlyWhitespace(byte[] text, int start, int end)
    {
        for (var index = start; index < end; index++)
        {
            var value = text[index];
            if (value is not ((byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Follows the first line break in the text: CRLF if '\r' is in front of it, else LF. Text with
    /// no line break uses the platform's newline.
    /// </summary>
    private static string NewlineOf(byte[] text)
    {
        var index = Array.IndexOf(text, (byte)'\n');
        if (index > 0 && text[index - 1] == (byte)'\r')
        {
            return "\r\n";
        }

        return index < 0 ? Environment.NewLine : "\n";
    }

    /// <summary>
    /// True only when the file starts with all three mark bytes.
    /// </summary>
    private static bool HasBom(byte[] file) => file.AsSpan().StartsWith(Utf8Bom);

    /// <summary>
    /// Copies the bytes after the mark, or returns the same array when there is no mark.
    /// </summary>
    private static byte[] WithoutBom(byte[] file) =>
        HasBom(file) ? file[Utf8Bom.Length..] : file;

    /// <summary>
    /// Builds the output in one forward pass: unchanged bytes up to each edit's start, the edit's
    /// text as UTF-8, then a jump to its end. Edits may be added in any order.
    /// </summary>
    private static byte[] Apply(byte[] text, List<Splice> edits)
    {
        var output = new List<byte>(text.Length + 256);
        var position = 0;
        // OrderBy is stable, so edits with equal start and end keep the order they were added in.
        foreach (var edit in edits.OrderBy(static edit => edit.Start).ThenBy(static edit => edit.End))
        {
            // Each edit must start at or after the previous edit's end; an insertion (Start equal
            // to End) may sit exactly at that end.
            if (edit.Start < position)
            {
                throw new InvalidOperationException("Overlapping configuration edits.");
            }

            output.AddRange(text.AsSpan(position, edit.Start - position).ToArray());
            output.AddRange(Encoding.UTF8.GetBytes(edit.Text));
            position = edit.End;
        }

        output.AddRange(text.AsSpan(position).ToArray());
        return [.. output];
    }

    /// <summary>
    /// Replaces the bytes in [Start, End) with Text; equal Start and End make an insertion.
    /// </summary>
    private sealed record Splice(int Start, int End, string Text);

    /// <summary>
    /// NameStart is the offset of the name token; ValueEnd is exclusive; Object is set only for
    /// captured object values.
    /// </summary>
    private sealed record JsonMemberSpan(string Name, int NameStart, int ValueStart, int ValueEnd, JsonObjectSpan? Object);

    /// <summary>
    /// Open and Close are the offsets of the opening and closing braces, and Members are in file
    /// order. Close is set once ReadObject reaches the closing brace.
    /// </summary>
    private sealed class JsonObjectSpan(int open)
    {
        public int Open { get; } = open;
        public int Close { get; set; }
        public List<JsonMemberSpan> Members { get; } = [];
    }
}
