using System;
using System.Buffers;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AlvoZo.App.Services.Assistants;

/// <summary>
/// Answers the AI app's requests while AlvoZo is closed.
/// </summary>
/// <remarks>
/// Without this, an AI app's own timeout is the only answer the connection
/// ever gets, and its message does not reliably tell the user what to do.
/// </remarks>
internal static class AssistantRefusal
{
	/// <summary>
	/// What the user is told to do about being switched off. One string here, so every way
	/// of naming this surface says the same thing.
	/// </summary>
	public const string SwitchedOff = "Turn on AI assistants in CALRILIO: Connected apps";

	/// <summary>
	/// What the user is told when the app did not start within the wait.
	/// </summary>
	public const string NotStarted = "AlvoZo did not answer within 60 seconds. Open AlvoZo, check that AI assistants are on in Options > Connected apps, then reconnect this AI assistant.";

	/// <summary>
	/// What the user is told when calrilio.exe cannot find the install it belongs to.
	/// </summary>
	public const string NotInstalled = "calrilio.exe could not find the AlvoZo it belongs to. Reinstall AlvoZo, then copy the setup again.";

	/// <summary>
	/// What the user is told when the app is running with other rights.
	/// </summary>
	public const string DifferentRights = "This AI app runs with other Windows rights than AlvoZo, for example one of them as administrator. Start both the same way, then reconnect this AI assistant.";

	/// <summary>
	/// What the user is told when every seat on the connection is already taken.
	/// </summary>
	/// <remarks>
	/// There is a seat for every assistant, so this only shows when more than one process
	/// can still be live at once. Reinstalling an assistant leaves its old entry behind
	/// until something takes its place.
	/// </remarks>
	public const string TooManyAssistants = "AlvoZo already has 3 AI assistants connected. Disconnect one in AlvoZo's status bar, then reconnect.";

	/// <summary>
	/// The JSON-RPC code for "the server failed while answering", which is what an
	/// unavailable AlvoZo is, whatever the protocol levels below say.
	/// </summary>
	public const int ErrorCode = -32000;

	/// <summary>
	/// The largest request line kept, in bytes. A request is a few hundred bytes.
	/// </summary>
	/// <remarks>
	/// More than this is discarded: much larger is not a bigger request, it is a buffer
	/// that grows until this process takes the memory the app asked for.
	/// </remarks>
	public const int MaxLineBytes = 1024 * 1024;

	/// <summary>
	/// Reads requests until the client stops, answering each one that can be answered.
	/// </summary>
	public static async Task RunAsync(Stream input, Stream output, string message, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(input);
		ArgumentNullException.ThrowIfNull(output);
		ArgumentException.ThrowIfNullOrWhiteSpace(message);

		var chunk = new byte[16 * 1024];
		var line = new ArrayBufferWriter<byte>();
		while (!cancellationToken.IsCancellationRequested) {
			int read;
			try {
				// A cancelled read ends the loop the same way cancellation between reads does, so
				// stopping never surfaces as an exception to the caller.
				read = await input.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
			} catch (OperationCanceledException) {
				break;
			}
			// Zero bytes means the client closed its end; there is nothing left to answer.
			if (read == 0) return;

			var rest = chunk.AsMemory(0, read);
			while (!rest.IsEmpty) {
				// A chunk can hold several lines, part of one, or the end of one begun in an
				// earlier chunk, so each newline is handled in turn.
				var newline = rest.Span.IndexOf((byte)'\n');
				var part = newline < 0 ? rest : rest.Slice(0, newline);
				// The check comes before the write, so the buffer never grows past MaxLineBytes;
				// an overlong line ends the whole session rather than being skipped, since its end
				// cannot be found without keeping it.
				if (line.WrittenCount + part.Length > MaxLineBytes)
					return;
				line.Write(part.Span);
				// No newline yet: the partial line stays in the buffer and is completed by the
				// next read.
				if (newline < 0) break;

				var id = TryReadRequestId(line.WrittenSpan);
				if (id != null)
					await WriteErrorAsync(output, id, message, cancellationToken).ConfigureAwait(false);
				// Reset only after the ID is read, because TryReadRequestId works on the buffer's
				// own span.
				line.ResetWrittenCount();
				rest = rest.Slice(newline + 1);
			}
		}
	}

	/// <summary>
	/// The ID of a line holding a request, in the form the answer has to repeat.
	/// </summary>
	/// <remarks>
	/// A line that is not JSON, is not a request, or is a notification has no ID or no
	/// answer owed, and is <see langword="null"/>. The raw text is returned rather than a
	/// parsed value, so a string ID keeps its quotes and a number stays a number.
	/// </remarks>
	internal static string? TryReadRequestId(ReadOnlySpan<byte> line)
	{
		// A bare "\r\n" line leaves only a carriage return, which is treated as empty rather than
		// sent to the parser as bad JSON.
		if (line.IsEmpty || line.Trim((byte)'\r').IsEmpty)
			return null;

		try {
			// Comments are refused so a line is either plain JSON or no request at all.
			var reader = new Utf8JsonReader(line, new JsonReaderOptions {
				CommentHandling = JsonCommentHandling.Disallow,
			});
			using var document = JsonDocument.ParseValue(ref reader);
			var root = document.RootElement;

			// A request needs a string method and a string or numeric ID; a null ID, or none, gets
			// no answer.
			if (root.ValueKind != JsonValueKind.Object ||
			    !root.TryGetProperty("method", out var method) ||
			    method.ValueKind != JsonValueKind.String ||
			    !root.TryGetProperty("id", out var id) ||
			    id.ValueKind is not (JsonValueKind.String or JsonValueKind.Number))
				return null;

			return id.GetRawText();
		} catch (JsonException) {
			return null;
		}
	}

	private static async Task WriteErrorAsync(Stream output, string id, string message, CancellationToken cancellationToken)
	{
		var buffer = new ArrayBufferWriter<byte>();
		using (var writer = new Utf8JsonWriter(buffer)) {
			writer.WriteStartObject();
			writer.WriteString("jsonrpc", "2.0");
			writer.WritePropertyName("id");
			// The raw text from TryReadRequestId is written unchanged, so "7" and 7 come back
			// exactly as the client sent them.
			writer.WriteRawValue(id);
			writer.WriteStartObject("error");
			writer.WriteNumber("code", ErrorCode);
			writer.WriteString("message", message);
			writer.WriteEndObject();
			writer.WriteEndObject();
		}

		await output.WriteAsync(buffer.WrittenMemory, cancellationToken).ConfigureAwait(false);
		// Each answer is one line, matching the newline-separated requests read in RunAsync.
		await output.WriteAsync("\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);
		// Flushing after each answer lets the client see it at once instead of after its own
		// timeout.
		await output.FlushAsync(cancellationToken).ConfigureAwait(false);
	}
}
