using System.Collections;
using System.Globalization;
using EasyDB.Core.Model;

namespace EasyDB.Core.Drivers;

/// <summary>
/// The text a grid cell shows for a non-NULL value. It is also what edits, exports and plans read
/// back, so it is written the way the engine reads it as a literal.
/// </summary>
public static class ValueFormat
{
    public static string Format(object value, DatabaseKind kind) => value switch
    {
        string s => s,
        // PostgreSQL reads 'true'/'false'; MySQL and SQLite store booleans as 1 and 0.
        bool b => kind == DatabaseKind.Postgres ? (b ? "true" : "false") : (b ? "1" : "0"),
        // A zero fraction is left out together with its decimal point. A UTC instant (PostgreSQL's
        // timestamptz) carries its offset, so it reads back as the same instant in any time zone.
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + (d.Kind == DateTimeKind.Utc ? "+00" : ""),
        DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture),
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TimeOnly t => t.ToString("HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        // In whole hours, e.g. 26:00:00 or -00:00:01.5, which PostgreSQL's interval and MySQL's TIME
        // both read back as the same span.
        TimeSpan t => (t < TimeSpan.Zero ? "-" : "") + (t.Duration().Ticks / TimeSpan.TicksPerHour).ToString("00", CultureInfo.InvariantCulture)
            + t.Duration().ToString(@"\:mm\:ss\.FFFFFFF", CultureInfo.InvariantCulture).TrimEnd('.'),
        double v => v.ToString("R", CultureInfo.InvariantCulture),
        float v => v.ToString("R", CultureInfo.InvariantCulture),
        // PostgreSQL's bytea hex form; the other engines take 0x… as a blob literal.
        byte[] bytes => (kind == DatabaseKind.Postgres ? "\\x" : "0x") + Convert.ToHexString(bytes).ToLowerInvariant(),
        // PostgreSQL arrays in their literal form, e.g. {1,2,3}.
        IEnumerable items and not IDictionary => "{" + string.Join(",", items.Cast<object?>().Select(i =>
            i is null or DBNull ? "NULL" : Element(Format(i, kind)))) + "}",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    private static string Element(string s) =>
        s.Length > 0 && s.IndexOfAny([',', '"', '\\', '{', '}', ' ']) < 0 && !s.Equals("NULL", StringComparison.OrdinalIgnoreCase)
            ? s : "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
