namespace EasyDB.Core.Model;

/// <summary>Structured error preserving the engine's own diagnostics.</summary>
public sealed record DatabaseError(
    string Message,
    string? Detail = null,
    string? Hint = null,
    string? SqlState = null,      // PostgreSQL SQLSTATE (e.g. "42P01")
    int? Position = null,         // character index in the SQL
    bool Cancelled = false)
{
    public static readonly DatabaseError CancelledError = new("Cancelled", SqlState: "57014", Cancelled: true);

    /// <summary>True when the connection is dead (server gone / broken pipe), so the next
    /// query must reconnect rather than reuse the connection. Distinguishes a vanished session
    /// from an ordinary SQL error that leaves the connection healthy.</summary>
    public bool IsConnectionLost { get {
        // A cancelled statement never counts as a lost connection, even though its SQLSTATE is
        // set.
        if (Cancelled) return false;
        // class 08 = connection exception (all engines); PG crash/admin SQLSTATEs; driver text
        if ((SqlState ?? "").StartsWith("08", StringComparison.Ordinal)) return true;
        // Numeric codes and message fragments cover engines and drivers without a class-08
        // SQLSTATE; the text match ignores case, so wording changes in a driver can stop
        // detection.
        return SqlState is "2006" or "2013" or "57P01" or "57P02" or "57P03"
            || Message.Contains("server has gone away", StringComparison.OrdinalIgnoreCase)
            || Message.Contains("lost connection", StringComparison.OrdinalIgnoreCase)
            || Message.Contains("connection is not open", StringComparison.OrdinalIgnoreCase)
            || Message.Contains("connection must be Open", StringComparison.OrdinalIgnoreCase)
            || Message.Contains("Exception while reading from stream", StringComparison.OrdinalIgnoreCase)
            || Message.Contains("broken connection", StringComparison.OrdinalIgnoreCase);
    } }

    /// <summary>Plain-language explanation for common database errors. Falls back to the
    /// database's own hint and always keeps its original output.</summary>
    public string Explanation {
        get {
            // Codes from several engines share one entry, so each message applies to any engine
            // reporting that code; unknown codes fall back to the engine's hint.
            string? plain = SqlState switch {
                "23503" or "787" => "Related rows depend on this row. Update or delete those rows first; table operations can use CASCADE when supported.",
                "23505" or "2067" or "1555" => "A unique value already exists. Choose a different value.",
                "23502" or "1299" => "A required field is empty. Enter a value before applying.",
                "2BP01" => "Other objects depend on this table. Review them before choosing CASCADE.",
                _ => Hint };
            // Empty or whitespace parts are dropped, so the result is at least the message and
            // never has blank lines.
            return string.Join("\n", new[] { Message, Detail, plain }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }
    }
}

/// <summary>Thrown by adapters; carries structured diagnostics.</summary>
public sealed class DatabaseException(DatabaseError error) : Exception(error.Message)
{
    public DatabaseError Error { get; } = error;
}
