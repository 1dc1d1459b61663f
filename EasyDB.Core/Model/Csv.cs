/*
 * Writes and reads delimited text. Serialize quotes a field only when it holds the separator, a
 * quote, CR or LF, and joins each record with CRLF. Parse walks the text one character at a time
 * and keeps a quoted flag for the field it is in and an any flag for whether the current line
 * holds data. It is that flag which lets a blank line be skipped while a line of empty fields is
 * kept.
 */
using System.Text;

namespace EasyDB.Core.Model;

/// <summary>Delimited text as RFC 4180 writes it: quoted when needed, quotes doubled.</summary>
public static class Csv
{
    /// <summary>Rows, with an optional header first; a null cell is written empty.</summary>
    public static string Serialize(IReadOnlyList<string?[]> rows, string[]? header, char separator)
    {
        var b = new StringBuilder();
        void Line(IEnumerable<string?> cells) =>
            b.Append(string.Join(separator, cells.Select(v => Field(v ?? "", separator)))).Append("\r\n");
        if (header is not null) Line(header);
        foreach (var row in rows) Line(row);
        return b.ToString();
    }

    /// <summary>
    /// For example, a"b becomes "a""b", and a plain abc is written as it is.
    /// </summary>
    private static string Field(string v, char separator) =>
        v.IndexOfAny([separator, '"', '\r', '\n']) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;

    /// <summary>Records of fields. Quoted fields may hold separators, doubled quotes and newlines;
    /// blank lines are skipped.</summary>
    public static List<string[]> Parse(string text, char separator)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        var any = false;
        void EndField() { row.Add(field.ToString()); field.Clear(); }
        void EndRow()
        {
            EndField();
            // A blank line leaves one empty field with any false and is dropped. A "," line has
            // two fields and is kept, and so is "" with any set.
            if (any || row.Count > 1) rows.Add([.. row]);
            row.Clear();
            any = false;
        }
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                // Inside quotes a doubled quote is one literal quote and a single quote ends the
                // quoting; any text after it joins the same field, so "a"b reads as ab.
                if (ch != '"') field.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (ch == '"') { quoted = true; any = true; }
            else if (ch == separator) { EndField(); any = true; }
            else if (ch == '\r' || ch == '\n')
            {
                // CRLF is one line end, not an end followed by a blank line.
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                EndRow();
            }
            else { field.Append(ch); any = true; }
        }
        // This ends a last line that has no newline after it.
        if (any || field.Length > 0) EndRow();
        return rows;
    }
}
