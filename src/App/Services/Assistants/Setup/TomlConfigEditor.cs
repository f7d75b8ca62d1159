using System.Text;

namespace AlvoZo.App.Services.Assistants.Setup;

/// <summary>
/// Reads and edits the one part of a TOML configuration document this
/// product owns: the <c>[mcp_servers.&lt;name&gt;]</c> table and its dotted
/// children.
/// </summary>
/// <remarks>
/// <para>
/// Everything around that table belongs to the assistant and to the person:
/// the other servers, the order they appear in, their comments, their quoting
/// and their line endings. This editor therefore keeps the source text line for
/// line and writes back only the lines of a block it rewrote in place, added or
/// removed. A document it cannot change losslessly, such as the server list
/// written inline or a table written twice, is refused rather than guessed at.
/// Every edit is read back through the same parser before it is returned.
/// </para>
/// <para>
/// A block named by a dotted key above the server's own header, such as
/// <c>[mcp_servers]</c> followed by <c>calrilio.command = …</c>, is refused like the
/// inline table. Block recognition compares key segments, so <c>x."a.b"</c> and
/// <c>x.a.b</c> are told apart by their segments and not by their spelling.
/// </para>
/// <para>
/// Keys may be bare, quoted or dotted, comments may follow a value, and a
/// multi-line string or array may hold text that looks like either. Such text
/// is never taken for a key or a comment. A value is handed back as its own
/// source text.
/// </para>
/// </remarks>
internal static class TomlConfigEditor
{
    /// <summary>The table every server block is one of.</summary>
    internal const string ServersTable = "mcp_servers";

    /// <summary>Reads one server block out of the file, or reports that none is under that name.</summary>
    public static AssistantServerEntry? ReadEntry(byte[] file, string name, out bool present)
    {
        var document = Parse(file);
        if (MainBlock(document, name) is not { } block) { present = false; return null; }
        present = true;

        string? command = null;
        IReadOnlyList<string> args = Array.Empty<string>();
        var disabled = false;
        foreach (var statement in document.Statements.Skip(block.Start).Take(block.Count))
        {
            if (statement.Kind != StatementKind.KeyValue || statement.Key.Count != 1) { continue; }
            switch (statement.Key[0])
            {
                case "command": command = TryReadString(statement.Value); break;
                case "args": args = TryReadStringArray(statement.Value) ?? Array.Empty<string>(); break;
                // Only the exact text false disables the entry. Any other value, or no enabled key
                // at all, leaves it enabled.
                case "enabled": disabled = string.Equals(statement.Value, "false", StringComparison.Ordinal); break;
            }
        }
        return new AssistantServerEntry(command ?? string.Empty, args) { Disabled = disabled };
    }

    /// <summary>
    /// Edits the one block of <paramref name="name" />, or adds it at the end of
    /// the file when none is there, leaving every other line as it was written.
    /// </summary>
    /// <remarks>
    /// A block already in place is edited in place. A key already written is
    /// re-valued on its own line, and a missing one is inserted right under the
    /// block's header, so the rest keeps its place, its comments and its quoting.
    /// An <c>enabled</c> key is removed. Args are written double-quoted, and the
    /// command is written single-quoted where it can be.
    /// <para>
    /// Own-line comments, blank lines and other keys inside a block stay where
    /// they stand. A command or args value that spans several lines is
    /// rewritten as one line.
    /// </para></remarks>
    public static byte[] SetEntry(byte[] file, string name, AssistantServerEntry entry)
    {
        var document = Parse(file);
        var command = "command = " + TomlString(entry.Command);
        var args = "args = [" + string.Join(", ", entry.Args.Select(BasicString)) + "]";
        // Called only for the refusal it raises when the server list is written inline. Its result
        // is not needed here, but the check must run before either branch builds any lines.
        Blocks(document, name);

        List<Line> lines;
        if (MainBlock(document, name) is { } main)
        {
            lines = UpdateInPlace(document, main, command, args);
        }
        else
        {
            lines = [.. document.Lines];
            // Ending the old last line first keeps the new header from being joined onto it.
            if (lines.Count > 0 && lines[^1].Ending.Length == 0) { lines[^1] = lines[^1] with { Ending = document.Newline }; }
            // One blank line separates the appended block from text above it. No extra blank is
            // added when the file already ends with one.
            if (lines.Count > 0 && lines[^1].Text.Trim().Length > 0) { lines.Add(new Line(string.Empty, document.Newline)); }
            lines.Add(new Line("[mcp_servers." + KeySegment(name) + "]", document.Newline));
            lines.Add(new Line(command, document.Newline));
            lines.Add(new Line(args, document.Newline));
        }

        var edited = Join(document.Bom, lines);
        var reread = ReadEntry(edited, name, out var present);
        // Only the command is compared on read-back. Args written here may be read back as empty
        // when the file's own array is not a flat single-line one.
        if (!present || reread is null || !string.Equals(reread.Command, entry.Command, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The edited configuration did not hold the entry.");
        }
        return edited;
    }

    private static List<Line> UpdateInPlace(TomlDocument document, (int Start, int Count) main, string commandLine, string argsLine)
    {
        var statement = document.Statements[main.Start];
        var rewrites = new Dictionary<int, string>();
        var retired = new HashSet<int>();
        var hadCommand = false;
        var hadArgs = false;

        foreach (var child in document.Statements.Skip(main.Start + 1).Take(main.Count - 1))
        {
            if (child.Kind != StatementKind.KeyValue || child.Key.Count != 1) { continue; }
            var replacement = child.Key[0] switch
            {
                "command" => commandLine,
                "args" => argsLine,
                "enabled" => string.Empty, // writing is what re-enables
                _ => null,
            };
            if (replacement is null) { continue; }
            hadCommand |= child.Key[0] == "command";
            hadArgs |= child.Key[0] == "args";
            // Every line of a multi-line value is retired, not just the first. The replacement is
            // a single line.
            for (var index = child.FirstLine; index <= child.LastLine; index++) { retired.Add(index); }
            // An enabled key gets an empty replacement, so its lines are retired with nothing
            // written in their place.
            if (replacement.Length > 0) { rewrites[child.FirstLine] = replacement; }
        }

        var missing = new List<string>();
        if (!hadCommand) { missing.Add(commandLine); }
        if (!hadArgs) { missing.Add(argsLine); }

        var lines = new List<Line>();
        for (var index = 0; index < document.Lines.Count; index++)
        {
            var line = document.Lines[index];
            if (rewrites.TryGetValue(index, out var rewrite))
            {
                // The value's own lines were collapsed into the one line it is
                // rewritten as, so the rest of them must not be carried across.
                var last = document.Statements.First(statement => statement.FirstLine == index).LastLine;
                lines.Add(new Line(rewrite, document.Lines[last].Ending));
            }
            else if (!retired.Contains(index))
            {
                // A header on the file's last line with no ending would run into the lines
                // inserted under it. It is given the document's newline only when something is
                // about to follow it.
                lines.Add(index == statement.FirstLine && missing.Count > 0 && line.Ending.Length == 0
                    ? line with { Ending = document.Newline }
                    : line);
            }
            if (index == statement.FirstLine)
            {
                // Missing keys go directly under the header, ahead of any keys or comments already
                // in the block. With both missing, command comes before args.
                lines.AddRange(missing.Select(added => new Line(added, document.Newline)));
            }
        }
        return lines;
    }

    /// <summary>Removes every block of <paramref name="name" />'s name, leaving the rest as it was; null when none is there.</summary>
    public static byte[]? RemoveEntry(byte[] file, string name)
    {
        var document = Parse(file);
        var blocks = Blocks(document, name);
        if (blocks.Count == 0) { return null; }

        var edited = Join(document.Bom, WithoutBlocks(document, blocks));
        ReadEntry(edited, name, out var present);
        if (present) { throw new InvalidOperationException("The entry was still present after removing it."); }
        return edited;
    }

    /// <remarks>
    /// A block's preceding blank line is retired with it when a blank line or
    /// the end of the file follows the block, so a removal leaves neither a
    /// doubled nor a trailing blank line.
    /// </remarks>
    private static List<Line> WithoutBlocks(TomlDocument document, IReadOnlyList<(int Start, int Count)> blocks)
    {
        var retired = new HashSet<int>();
        foreach (var block in blocks)
        {
            var firstLine = document.Statements[block.Start].FirstLine;
            var lastLine = document.Statements[block.Start + block.Count - 1].LastLine;
            for (var index = firstLine; index <= lastLine; index++) { retired.Add(index); }

            // The block counts as followed when it ends the file or the next line is blank. Only
            // then is the blank line above it dropped, so exactly one gap remains between its
            // neighbours.
            var followed = lastLine + 1 >= document.Lines.Count || document.Lines[lastLine + 1].Text.Trim().Length == 0;
            if (firstLine > 0 && followed && document.Lines[firstLine - 1].Text.Trim().Length == 0)
            {
                retired.Add(firstLine - 1);
            }
        }

        var lines = new List<Line>();
        for (var index = 0; index < document.Lines.Count; index++)
        {
            if (!retired.Contains(index)) { lines.Add(document.Lines[index]); }
        }
        // If the original file ended with a newline, the new last line keeps one. This covers a
        // removed last block, which can leave an unterminated line in last place.
        if (lines.Count > 0 && document.Lines.Count > 0 && document.Lines[^1].Ending.Length > 0 && lines[^1].Ending.Length == 0)
        {
            lines[^1] = lines[^1] with { Ending = document.Newline };
        }
        return lines;
    }

    /// <remarks>
    /// Only the block opened by the server's own <c>[mcp_servers.name]</c>
    /// header is its main block; a block opened by a deeper header names one
    /// of its children, never the server itself.
    /// </remarks>
    private static (int Start, int Count)? MainBlock(TomlDocument document, string name)
    {
        foreach (var block in Blocks(document, name))
        {
            // Only a two-segment table header, such as mcp_servers.name, is the server itself.
            // Array-table headers and deeper headers are children.
            if (document.Statements[block.Start] is { Kind: StatementKind.Table } header
                && header.Key is { Count: 2 })
            {
                return block;
            }
        }
        return null;
    }

    /// <remarks>
    /// A block is a header naming the server, or one of its children, and the
    /// statements after it up to the next header, less the blank and comment
    /// lines that trail it.
    /// </remarks>
    private static List<(int Start, int Count)> Blocks(TomlDocument document, string name)
    {
        if (document.Statements.FirstOrDefault(statement => statement.Kind == StatementKind.InlineServer
                && (statement.Key.Count == 1 || statement.Key[1] == name)) is { } inline)
        {
            throw new AssistantSetupException(AssistantSetupFailure.Unsupported,
                $"line {inline.FirstLine + 1}: the server list is written inline; CALRILIO edits only a [{ServersTable}.{name}] table.");
        }

        var blocks = new List<(int Start, int Count)>();
        for (var index = 0; index < document.Statements.Count; index++)
        {
            var statement = document.Statements[index];
            if (statement.Kind is not (StatementKind.Table or StatementKind.ArrayTable) || !IsOurs(statement.Key, name)) { continue; }
            var end = index + 1;
            while (end < document.Statements.Count
                && document.Statements[end].Kind is not (StatementKind.Table or StatementKind.ArrayTable))
            {
                end++;
            }
            var lastLine = end - 1;
            // These indices count statements, not text lines. Trailing blank and comment
            // statements are left outside the block, so a removal keeps comments that introduce
            // the next header.
            while (lastLine > index && document.Statements[lastLine].Kind == StatementKind.Trivia)
            {
                lastLine--;
            }
            blocks.Add((index, lastLine - index + 1));
        }
        return blocks;
    }

    /// <summary>
    /// Matches the server's own header and any deeper header under it. For example,
    /// mcp_servers.name.env is included.
    /// </summary>
    private static bool IsOurs(IReadOnlyList<string> key, string name)
        => key.Count >= 2 && key[0] == ServersTable && key[1] == name;

    // ---- Parsing ----

    // The UTF-8 byte order mark.
    private static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];
    private enum StatementKind { Trivia, Table, ArrayTable, KeyValue, InlineServer }

    private sealed record TomlDocument(bool Bom, string Newline, List<Line> Lines, List<Statement> Statements);

    private sealed record Line(string Text, string Ending);

    private sealed record Statement(StatementKind Kind, int FirstLine, int LastLine, IReadOnlyList<string> Key, string Value);

    // Anything this product adds takes the first line ending the document
    // already writes.
    private static TomlDocument Parse(byte[] file)
    {
        var bom = file.AsSpan().StartsWith(Utf8Bom);
        string text;
        // With throwOnInvalid set, invalid UTF-8 is refused instead of being silently replaced,
        // which would corrupt bytes on write-back.
        try { text = new UTF8Encoding(false, true).GetString(bom ? file[Utf8Bom.Length..] : file); }
        catch (DecoderFallbackException ex) { throw new AssistantSetupException(AssistantSetupFailure.Malformed, "The file is not UTF-8 text.", ex); }

        var lines = SplitLines(text);
        // The first ending found in the file wins. A file with no line ending at all takes the
        // platform's newline for anything added.
        var newline = lines.FirstOrDefault(line => line.Ending.Length > 0)?.Ending ?? Environment.NewLine;
        var statements = new List<Statement>();
        IReadOnlyList<string> current = Array.Empty<string>();

        for (var index = 0; index < lines.Count; index++)
        {
            var content = lines[index].Text;
            var position = SkipBlanks(content, 0);
            if (position >= content.Length || content[position] == '#')
            {
                statements.Add(new Statement(StatementKind.Trivia, index, index, Array.Empty<string>(), string.Empty));
                continue;
            }

            if (content[position] == '[')
            {
                var arrayTable = position + 1 < content.Length && content[position + 1] == '[';
                var cursor = position + (arrayTable ? 2 : 1);
                var key = ReadKey(content, ref cursor, index);
                cursor = SkipBlanks(content, cursor);
                var closer = arrayTable ? "]]" : "]";
                if (string.CompareOrdinal(content, cursor, closer, 0, closer.Length) != 0)
                {
                    throw MalformedAt(index, "A table header is not closed.");
                }
                cursor = SkipBlanks(content, cursor + closer.Length);
                if (cursor < content.Length && content[cursor] != '#')
                {
                    throw MalformedAt(index, "Text follows a table header.");
                }
                statements.Add(new Statement(arrayTable ? StatementKind.ArrayTable : StatementKind.Table, index, index, key, string.Empty));
                current = key;
                // The duplicate check covers only two-segment server headers. For example, a
                // second [mcp_servers.a] is refused, while repeated [[…]] array tables are
                // allowed.
                if (!arrayTable && key.Count == 2 && key[0] == ServersTable
                    && statements.Count(statement => statement.Kind == StatementKind.Table && statement.Key.SequenceEqual(key)) > 1)
                {
                    throw MalformedAt(index, "The table [" + string.Join('.', key) + "] is written twice.");
                }
                continue;
            }

            var keyCursor = position;
            var leaf = ReadKey(content, ref keyCursor, index);
            keyCursor = SkipBlanks(content, keyCursor);
            if (keyCursor >= content.Length || content[keyCursor] != '=') { throw MalformedAt(index, "A key has no '='."); }
            var firstLine = index;
            var value = ReadValue(lines, ref index, keyCursor + 1);

            var flattened = current.Concat(leaf).ToArray();
            // A key that reaches into the servers table from above a server's
            // own header keeps its full dotted path, so block recognition can
            // refuse it.
            var inline = flattened[0] == ServersTable && current.Count < 2;
            statements.Add(new Statement(inline ? StatementKind.InlineServer : StatementKind.KeyValue,
                firstLine, index, inline ? flattened : leaf, value));
        }

        return new TomlDocument(bom, newline, lines, statements);
    }

    /// <remarks>
    /// Line endings survive as the bytes they were: a document with Windows
    /// endings stays Windows on every line CALRILIO does not write.
    /// </remarks>
    private static List<Line> SplitLines(string text)
    {
        var lines = new List<Line>();
        var start = 0;
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] != '\n') { continue; }
            // A carriage return counts as part of the ending only directly before a line feed. A
            // lone '\r' stays inside the line's text.
            var end = index > start && text[index - 1] == '\r' ? index - 1 : index;
            lines.Add(new Line(text[start..end], text[end..(index + 1)]));
            start = index + 1;
        }
        // A final line without a newline is kept with an empty ending, so Join writes back exactly
        // the same bytes.
        if (start < text.Length) { lines.Add(new Line(text[start..], string.Empty)); }
        return lines;
    }

    /// <remarks>A key segment holding anything but letters, digits, hyphens and underscores — a space, a period — is written quoted, as in <c>[section."my.server"]</c>.</remarks>
    private static IReadOnlyList<string> ReadKey(string content, ref int cursor, int line)
    {
        var parts = new List<string>();
        while (true)
        {
            cursor = SkipBlanks(content, cursor);
            if (cursor >= content.Length) { throw MalformedAt(line, "A key is missing."); }
            var c = content[cursor];
            if (c == '"') { parts.Add(ReadBasicString(content, ref cursor, line)); }
            else if (c == '\'')
            {
                var end = content.IndexOf('\'', cursor + 1);
                if (end < 0) { throw MalformedAt(line, "A quoted key is not closed."); }
                parts.Add(content[(cursor + 1)..end]);
                cursor = end + 1;
            }
            else
            {
                var start = cursor;
                while (cursor < content.Length && (char.IsAsciiLetterOrDigit(content[cursor]) || content[cursor] is '-' or '_')) { cursor++; }
                if (cursor == start) { throw MalformedAt(line, "A key holds a character TOML does not allow."); }
                parts.Add(content[start..cursor]);
            }

            cursor = SkipBlanks(content, cursor);
            if (cursor >= content.Length || content[cursor] != '.') { return parts; }
            cursor++;
        }
    }

    /// <remarks>
    /// Reads a value from just after its <c>=</c> through the line on which its
    /// brackets and multi-line strings close, and returns its source text
    /// without the comments that follow it on a line. A key with no value is
    /// refused as malformed.
    /// </remarks>
    private static string ReadValue(List<Line> lines, ref int index, int start)
    {
        var value = new StringBuilder();
        var depth = 0;
        var cursor = start;
        string? textDelimited = null;
        var seen = false;
        while (true)
        {
            var content = lines[index].Text;
            while (cursor < content.Length)
            {
                var c = content[cursor];
                if (textDelimited is not null)
                {
                    // Inside a triple-double-quoted string, a backslash skips the next character,
                    // so an escaped quote cannot close the string. Literal triple-quoted strings
                    // have no escapes.
                    if (textDelimited == "\"\"\"" && c == '\\') { cursor += 2; continue; }
                    if (string.CompareOrdinal(content, cursor, textDelimited, 0, 3) == 0)
                    {
                        cursor += 3;
                        // After the closing delimiter, further quotes of the same kind are
                        // consumed too. For example, the final five quotes of """ab""""" close the
                        // string, with the extra quotes belonging to its content.
                        while (cursor < content.Length && content[cursor] == textDelimited[0]) { cursor++; }
                        textDelimited = null;
                    }
                    else { cursor++; }
                    continue;
                }
                // A '#' outside any string ends the value on this line. The lines after it are
                // still read while brackets or strings remain open.
                if (c == '#') { break; }
                if (c is '\t' or ' ') { cursor++; continue; }
                seen = true;
                if (string.CompareOrdinal(content, cursor, "\"\"\"", 0, 3) == 0 || string.CompareOrdinal(content, cursor, "'''", 0, 3) == 0)
                {
                    textDelimited = content.Substring(cursor, 3);
                    cursor += 3;
                    continue;
                }
                if (c == '"') { ReadBasicString(content, ref cursor, index); continue; }
                if (c == '\'')
                {
                    var end = content.IndexOf('\'', cursor + 1);
                    if (end < 0) { throw MalformedAt(index, "A string is not closed."); }
                    cursor = end + 1;
                    continue;
                }
                if (c is '[' or '{') { depth++; }
                else if (c is ']' or '}') { depth--; }
                if (depth < 0) { throw MalformedAt(index, "A bracket is closed that was never opened."); }
                cursor++;
            }

            // An escape skip can leave the cursor past the end of the line. The Min clamp stops
            // the copy from overrunning, and the Max clamp stops a negative length.
            value.Append(content, start, Math.Max(0, Math.Min(cursor, content.Length) - start));
            if (textDelimited is null && depth == 0)
            {
                if (!seen) { throw MalformedAt(index, "A key has no value."); }
                return value.ToString().Trim();
            }
            // The value's lines are joined with '\n' whatever the file uses. The value text is
            // only read, never written back.
            value.Append('\n');
            index++;
            if (index >= lines.Count)
            {
                // The index has already moved past the last line, so the error is reported against
                // the last real line.
                throw MalformedAt(index - 1, textDelimited is null ? "An array or inline table is not closed." : "A multi-line string is not closed.");
            }
            start = 0;
            cursor = 0;
        }
    }

    private static string ReadBasicString(string content, ref int cursor, int line)
    {
        var value = new StringBuilder();
        var index = cursor + 1;
        while (index < content.Length)
        {
            var c = content[index];
            if (c == '"') { cursor = index + 1; return value.ToString(); }
            if (c != '\\') { value.Append(c); index++; continue; }
            // A backslash at the very end of the line cannot start an escape, so the string is
            // reported as unclosed.
            if (index + 1 >= content.Length) { break; }
            switch (content[index + 1])
            {
                case '"': value.Append('"'); index += 2; break;
                case '\\': value.Append('\\'); index += 2; break;
                case 'n': value.Append('\n'); index += 2; break;
                case 't': value.Append('\t'); index += 2; break;
                case 'r': value.Append('\r'); index += 2; break;
                case 'b': value.Append('\b'); index += 2; break;
                case 'f': value.Append('\f'); index += 2; break;
                case 'e': value.Append('\u001B'); index += 2; break;
                case 'u' or 'U':
                {
                    var width = content[index + 1] == 'u' ? 4 : 8;
                    // The escape must be exactly 4 or 8 hex digits naming a Unicode scalar value.
                    // Surrogates and values above 0x10FFFF are refused, because ConvertFromUtf32
                    // would throw on them.
                    if (index + 2 + width > content.Length || !int.TryParse(content.AsSpan(index + 2, width), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var codePoint) || codePoint is < 0 or > 0x10FFFF || codePoint is >= 0xD800 and <= 0xDFFF)
                    {
                        throw MalformedAt(line, "A string holds an invalid escape.");
                    }
                    value.Append(char.ConvertFromUtf32(codePoint));
                    index += 2 + width;
                    break;
                }
                default: throw MalformedAt(line, "A string holds an invalid escape.");
            }
        }
        throw MalformedAt(line, "A string is not closed.");
    }

    private static string? TryReadString(string value)
    {
        try
        {
            // Multi-line strings are not unpacked. The command then reads as empty.
            if (value.StartsWith("'''", StringComparison.Ordinal) || value.StartsWith("\"\"\"", StringComparison.Ordinal)) { return null; }
            var cursor = 0;
            // The basic string must take up the whole value. A value like "a" "b" leaves text
            // after the first string and yields null.
            if (value.StartsWith('"')) { var content = ReadBasicString(value, ref cursor, 0); return cursor == value.Length ? content : null; }
            // A literal string is accepted only if its one closing quote is the last character.
            // For example, 'a' gives a, while 'a'b' is null.
            if (value.StartsWith('\'') && value.Length >= 2 && value.EndsWith('\'') && value.IndexOf('\'', 1) == value.Length - 1) { return value[1..^1]; }
        }
        catch (AssistantSetupException) { }
        return null;
    }

    /// <remarks>A single-line flat array of strings only; anything else is left to the file rather than re-rendered.</remarks>
    private static IReadOnlyList<string>? TryReadStringArray(string value)
    {
        var trimmed = value.Trim();
        if (!trimmed.StartsWith('[') || !trimmed.EndsWith(']')) { return null; }
        var values = new List<string>();
        var cursor = 1;
        // Leading whitespace and commas are skipped. Separators are consumed the same way after
        // each element, so commas are never counted.
        while (cursor < trimmed.Length - 1 && (char.IsWhiteSpace(trimmed[cursor]) || trimmed[cursor] == ',')) { cursor++; }
        while (cursor < trimmed.Length - 1)
        {
            var start = cursor;
            if (trimmed[cursor] == '"')
            {
                try { values.Add(ReadBasicString(trimmed, ref cursor, 0)); }
                catch (AssistantSetupException) { return null; }
            }
            else if (trimmed[cursor] == '\'')
            {
                var end = trimmed.IndexOf('\'', cursor + 1);
                if (end < 0) { return null; }
                values.Add(trimmed[(cursor + 1)..end]);
                cursor = end + 1;
            }
            else
            {
                return null;
            }
            while (cursor < trimmed.Length - 1 && (char.IsWhiteSpace(trimmed[cursor]) || trimmed[cursor] == ',')) { cursor++; }
            // Stops the loop from spinning when an element consumed no characters.
            if (cursor == start) { return null; }
        }
        return values;
    }

    /// <remarks>
    /// Written as a literal string where it can be, so the backslashes of a
    /// Windows path stand as they are; a value holding a single quote or a
    /// control character is written as a basic string.
    /// </remarks>
    internal static string TomlString(string value)
    {
        // For example, C:\tools\x.exe is written as 'C:\tools\x.exe'. A value containing it's
        // falls back to a basic string with escapes.
        if (!value.Contains('\'') && value.All(character => character >= 0x20 && character != 0x7F)) { return "'" + value + "'"; }
        return BasicString(value);
    }

    internal static string BasicString(string value)
    {
        var builder = new StringBuilder("\"");
        // The value is enumerated by runes, so a character outside the BMP is copied whole rather
        // than as two separate surrogates.
        foreach (var rune in value.EnumerateRunes())
        {
            switch (rune.Value)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case < 0x20 or 0x7F: builder.Append("\\u").Append(rune.Value.ToString("X4", System.Globalization.CultureInfo.InvariantCulture)); break;
                default: builder.Append(rune.ToString()); break;
            }
        }
        return builder.Append('"').ToString();
    }

    /// <summary>
    /// A name made only of ASCII letters, digits, '-' and '_' stays bare. Any other name is quoted,
    /// for example "my.server".
    /// </summary>
    private static string KeySegment(string name) => name.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_') ? name : TomlString(name);

    private static int SkipBlanks(string content, int position)
    {
        // Only spaces and tabs count as blanks, as in TOML. Other whitespace is left for the key
        // or value reader to refuse.
        while (position < content.Length && content[position] is '\t' or ' ') { position++; }
        return position;
    }

    private static AssistantSetupException MalformedAt(int line, string reason)
        => new(AssistantSetupFailure.Malformed, $"line {line + 1}: {reason}", null, line + 1);

    private static byte[] Join(bool bom, List<Line> lines)
    {
        var text = new StringBuilder();
        foreach (var line in lines) { text.Append(line.Text).Append(line.Ending); }
        var content = Encoding.UTF8.GetBytes(text.ToString());
        // A byte order mark is written back only when the source file had one.
        return bom ? [.. Utf8Bom, .. content] : content;
    }
}
