namespace EasyDB.Core.Model;

/// <summary>Result of executing one SQL statement. Immutable.</summary>
public sealed record QueryResult
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Statement { get; init; }       // exact SQL executed
    public IReadOnlyList<ColumnMeta> Columns { get; init; } = Array.Empty<ColumnMeta>();
    public IReadOnlyList<ResultRow> Rows { get; init; } = Array.Empty<ResultRow>();
    public int? AffectedRows { get; init; }                // DML rows affected (null for SELECT)
    public TimeSpan Duration { get; init; }
    public bool Truncated { get; init; }                   // rows were capped
    public IReadOnlyList<string> Notices { get; init; } = Array.Empty<string>();
    public DatabaseError? Error { get; init; }             // non-null when the statement failed
    /// <summary>
    /// Optional start and end positions; null when no range is recorded.
    /// </summary>
    public (int Start, int End)? Range { get; init; }

    /// <summary>True when this result is a row set (SELECT-style).</summary>
    public bool IsRowSet => Columns.Count > 0 && Error == null;

    /// <summary>One-line status: "12 rows · 8 ms", "3 rows affected · 1.20 s", "Error".</summary>
    public string Summary {
        get {
            // A failed or cancelled statement reports only its status word, with no timing or row
            // count.
            if (Error is { }) return Error.Cancelled ? "Cancelled" : "Error";
            var tail = FormatDuration(Duration);
            // A "+" after the count marks a capped row set, e.g. "500+ rows · 8 ms"; the count is
            // the rows held, not the rows available.
            if (IsRowSet) return $"{Rows.Count}{(Truncated ? "+" : "")} row{(Rows.Count == 1 ? "" : "s")} · {tail}";
            return AffectedRows is { } n ? $"{n} row{(n == 1 ? "" : "s")} affected · {tail}" : $"OK · {tail}";
        }
    }

    public QueryResult WithNotices(IReadOnlyList<string> notices) => this with { Notices = notices };

    /// <summary>
    /// Below one second shows whole milliseconds, else two-decimal seconds, e.g. 999.6 ms gives
    /// "1000 ms" and 1234 ms gives "1.23 s".
    /// </summary>
    public static string FormatDuration(TimeSpan d) =>
        d.TotalMilliseconds < 1000 ? $"{d.TotalMilliseconds:0} ms" : $"{d.TotalSeconds:0.00} s";
}
