/*
 * Splits SQL text into a lossless token stream and builds the other services on it: statement
 * splitting with source offsets, finding the statement under a cursor, :name and ${name} parameter
 * discovery and substitution, a check for destructive statements, a table-alias map and a
 * formatter. Every public method other than Tokens re-tokenises its input, so nothing is carried
 * between calls. Token Start and End values index the input string, which lets callers slice exact
 * spans back out. Whether a word is in Keywords decides if it becomes a Keyword or an Identifier
 * token, and that kind is what the splitter, alias reader and formatter react to.
 */
using System.Text;

namespace EasyDB.Core.Model;

/// <summary>
/// Dependency-free tokeniser for SQL text. Produces a lossless token stream
/// (tokens cover every character, including whitespace and comments) and
/// statement-level splitting with exact source offsets.
/// </summary>
public static class SqlText
{
    /// <summary>Common SQL keywords, shared across dialects.</summary>
    public static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT","FROM","WHERE","AND","OR","NOT","IN","IS","NULL","AS","ON",
        "JOIN","LEFT","RIGHT","INNER","OUTER","FULL","CROSS","GROUP","BY","ORDER",
        "HAVING","LIMIT","OFFSET","INSERT","INTO","VALUES","UPDATE","SET","DELETE",
        "CREATE","TABLE","DROP","ALTER","ADD","COLUMN","INDEX","VIEW","PRIMARY",
        "KEY","FOREIGN","REFERENCES","UNIQUE","DEFAULT","CHECK","CONSTRAINT",
        "DISTINCT","UNION","ALL","INTERSECT","EXCEPT","CASE","WHEN","THEN","ELSE",
        "END","LIKE","ILIKE","BETWEEN","EXISTS","ANY","SOME","ASC","DESC","NULLS",
        "FIRST","LAST","WITH","RECURSIVE","RETURNING","BEGIN","COMMIT","ROLLBACK",
        "TRANSACTION","EXPLAIN","ANALYZE","VACUUM","TRUNCATE","CASCADE","RESTRICT",
        "IF","REPLACE","TEMP","TEMPORARY","SCHEMA","DATABASE","FUNCTION","TRIGGER",
        "PROCEDURE","GRANT","REVOKE","USING","NATURAL","LATERAL","OVER","PARTITION",
        "WINDOW","FILTER","CAST","COALESCE","NULLIF","TRUE","FALSE","INTERVAL",
        "CURRENT_DATE","CURRENT_TIMESTAMP","ARRAY","CONFLICT","DO","NOTHING","FETCH",
        "NEXT","ROWS","ONLY","TYPE","ENUM","SEQUENCE","MATERIALIZED","PRAGMA",
        "ATTACH","DETACH","GLOB","REGEXP","ISNULL","NOTNULL","TO","FOR","EACH","ROW",
    };

    /// <summary>
    /// Op is a run of operator characters; Punct is one character that no other rule claims,
    /// including a '$' that does not open a dollar quote.
    /// </summary>
    public enum Kind { Keyword, Identifier, String, Number, Comment, Op, Punct, Whitespace }

    /// <summary>
    /// Start and End are a half-open range into the source, and Text equals that slice.
    /// </summary>
    public readonly record struct Token(Kind Kind, int Start, int End, string Text);

    /// <summary>A statement spanning [Start, End) of the original text.</summary>
    public readonly record struct Statement(string Sql, int Start, int End);

    /// <summary>
    /// ChunkEnd is one past the ';' that closed the chunk, or the input length for the last chunk;
    /// StatementAt uses these ends, not the trimmed Statement range, to give whitespace and
    /// comments between statements to a statement.
    /// </summary>
    private readonly record struct StatementChunk(Statement Statement, int ChunkEnd);

    /// <summary>
    /// Tokenise SQL into a lossless stream: concatenating every token's Text
    /// reproduces the input exactly.
    /// </summary>
    public static IReadOnlyList<Token> Tokens(string sql)
    {
        var n = sql.Length;
        var result = new List<Token>();

        // Reading past the end yields '\0', which fails every character-class test below, so
        // lookahead needs no bounds checks.
        char At(int k) => k < n ? sql[k] : '\0';
        // Every character at or above 128 counts as a letter, so non-ASCII names tokenise as
        // identifiers.
        static bool IsIdentStart(char ch) => ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '_' or (>= (char)128);
        static bool IsIdentChar(char ch) => IsIdentStart(ch) || ch is >= '0' and <= '9' or '$';
        static bool IsDigit(char ch) => ch is >= '0' and <= '9';
        static bool IsSpace(char ch) => ch is ' ' or '\t' or '\n' or '\r' or '\f';
        static bool IsOp(char ch) => "+-*/<>=!%^|&~:#@?".Contains(ch);

        void Add(Kind kind, int start, int end) => result.Add(new Token(kind, start, end, sql[start..end]));

        var i = 0;
        // Each branch consumes at least one character, which ensures the loop ends and the tokens
        // tile the input with no gaps.
        while (i < n)
        {
            var c = sql[i];
            var start = i;

            // Whitespace run
            if (IsSpace(c))
            {
                while (i < n && IsSpace(sql[i])) i++;
                Add(Kind.Whitespace, start, i);
                continue;
            }

            // Line comment: -- ...
            if (c == '-' && At(i + 1) == '-')
            {
                while (i < n && sql[i] != '\n') i++;
                // The newline is left for the following whitespace token; without one the comment
                // runs to the end of input.
                Add(Kind.Comment, start, i);
                continue;
            }

            // Block comment: /* ... */ (Postgres allows nesting)
            if (c == '/' && At(i + 1) == '*')
            {
                var depth = 0;
                do
                {
                    if (At(i) == '/' && At(i + 1) == '*') { depth++; i += 2; }
                    else if (At(i) == '*' && At(i + 1) == '/') { depth--; i += 2; }
                    else i++;
                } while (depth > 0 && i < n);
                Add(Kind.Comment, start, i);
                continue;
            }

            // String literal, optionally with escapes: '...'
            if (c == '\'' || c is 'E' or 'e' && At(i + 1) == '\'')
            {
                // An E or e directly before a quote starts an escape string, the only form that
                // honours backslashes; this check precedes the identifier rule so "E'x'" is one
                // String token.
                var escaped = c != '\'';
                i += escaped ? 2 : 1;
                while (i < n)
                {
                    // The backslash and the next character are skipped together, so \' does not
                    // close the string; a trailing backslash can push i one past n, which the
                    // Math.Min below clamps.
                    if (escaped && sql[i] == '\\') { i += 2; continue; }
                    if (sql[i] == '\'')
                    {
                        // A doubled quote is an embedded quote in both forms, so 'it''s' is one
                        // token.
                        if (At(i + 1) == '\'') { i += 2; continue; }
                        i++;
                        break;
                    }
                    i++;
                }
                // An unterminated literal extends to the end of input.
                Add(Kind.String, start, Math.Min(i, n));
                continue;
            }

            // Quoted identifier: "..." or `...`
            if (c is '"' or '`')
            {
                // Closed by the same character that opened it, with a doubled closer as an escape;
                // Text keeps the quotes, which Unquote strips later.
                i++;
                while (i < n)
                {
                    if (sql[i] == c)
                    {
                        if (At(i + 1) == c) { i += 2; continue; }
                        i++;
                        break;
                    }
                    i++;
                }
                Add(Kind.Identifier, start, Math.Min(i, n));
                continue;
            }

            // Dollar quoting: $$...$$ or $tag$...$tag$
            if (c == '$' && (At(i + 1) == '$' || IsIdentStart(At(i + 1))))
            {
                // The tag runs over identifier characters to the next '$', so "$$" gives tag "$$"
                // and "$fn$" gives "$fn$"; "$1" never enters this branch because a digit cannot
                // start an identifier.
                var tagEnd = i + 1;
                while (tagEnd < n && IsIdentChar(sql[tagEnd]) && sql[tagEnd] != '$') tagEnd++;
                if (At(tagEnd) == '$')
                {
                    var tag = sql[start..(tagEnd + 1)];
                    i = tagEnd + 1;
                    var closed = false;
                    // Scans for the same tag text, so "$fn$ a; b $fn$" is one String token and its
                    // ';' cannot split a statement; with no closing tag the literal runs to the
                    // end.
                    while (i + tag.Length <= n)
                    {
                        if (string.CompareOrdinal(sql, i, tag, 0, tag.Length) == 0)
                        {
                            i += tag.Length;
                            closed = true;
                            break;
                        }
                        i++;
                    }
                    if (!closed) i = n;
                    Add(Kind.String, start, i);
                    continue;
                }
                // Not actually a dollar quote (positional parameter $1 etc.)
                i++;
                // Reached by a name after '$' with no closing '$', such as "$abc "; only the '$'
                // is emitted and "abc" is read next as an identifier.
                Add(Kind.Punct, start, i);
                continue;
            }

            // Number: 123, 1.5, .5, 1e10
            if (IsDigit(c) || c == '.' && IsDigit(At(i + 1)))
            {
                while (i < n && (IsDigit(sql[i]) || sql[i] == '.')) i++;
                // The exponent is taken only when a digit follows e or E, optionally after a sign;
                // "1ex" gives the Number "1" and the Identifier "ex".
                if (At(i) is 'e' or 'E' && (IsDigit(At(i + 1)) || (At(i + 1) is '+' or '-' && IsDigit(At(i + 2)))))
                {
                    // Skips the 'e' and either the sign or the first digit; for "1e+10" the loop
                    // below then reads "10".
                    i += 2;
                    while (i < n && IsDigit(sql[i])) i++;
                }
                Add(Kind.Number, start, i);
                continue;
            }

            // Identifier or keyword
            if (IsIdentStart(c))
            {
                while (i < n && IsIdentChar(sql[i])) i++;
                var word = sql[start..i];
                // Keywords compares case-insensitively, so "select" and "Select" both become
                // Keyword; words outside the set stay Identifier.
                Add(Keywords.Contains(word.ToUpperInvariant()) ? Kind.Keyword : Kind.Identifier, start, i);
                continue;
            }

            // Operator run; a ':' that starts a :name parameter (not '::') begins its own token,
            // so "id=:id" keeps the parameter.
            if (IsOp(c))
            {
                while (i < n && IsOp(sql[i]) && !(sql[i] == '-' && At(i + 1) == '-') && !(sql[i] == '/' && At(i + 1) == '*')
                       && !(i > start && sql[i] == ':' && sql[i - 1] != ':' && IsIdentStart(At(i + 1)))) i++;
                if (i == start) i++; // the next step started on a comment opener; still consume one char
                Add(Kind.Op, start, i);
                continue;
            }

            // Punctuation: ( ) [ ] { } , ; . :
            i++;
            // Anything else, such as ( ) , ; . { } or a '$' before '{', becomes a one-character
            // Punct token.
            Add(Kind.Punct, start, i);
        }

        return result;
    }

    // `;` ends a statement unless we're inside the BEGIN/END (or CASE...END)
    // body of a CREATE TRIGGER statement.
    private static List<StatementChunk> SplitStatements(string sql)
    {
        // Tokens collect in current until a top-level ';', which is never added, so statements
        // exclude their terminator.
        var toks = Tokens(sql);
        var result = new List<StatementChunk>();
        var current = new List<Token>();

        // Trims leading and trailing whitespace and comment tokens so the Statement spans first to
        // last significant token; a chunk with nothing else, as between ";;", is dropped, and the
        // finally clears current on that early return too.
        void Flush(int end)
        {
            try
            {
                var startTok = current.FindIndex(t => t.Kind is not Kind.Whitespace and not Kind.Comment);
                if (startTok < 0) return;

                var first = current[startTok];
                var last = first;
                for (var k = current.Count - 1; k >= 0; k--)
                {
                    if (current[k].Kind is Kind.Whitespace or Kind.Comment) continue;
                    last = current[k];
                    break;
                }
                var s = first.Start;
                var e = last.End;
                result.Add(new StatementChunk(new Statement(sql[s..e], s, e), end));
            }
            finally { current.Clear(); }
        }

        // isCreate comes from each statement's first significant token, inTrigger is set once
        // TRIGGER appears in such a statement, and depth counts BEGIN or CASE against END only
        // inside a trigger. For "CREATE TRIGGER t AFTER INSERT ON x BEGIN UPDATE y SET a=1; END;"
        // the inner ';' is seen at depth 1 and kept, END returns depth to 0, and the final ';'
        // ends the statement.
        var isCreate = false;
        var inTrigger = false;
        var depth = 0;
        var firstKwSeen = false;

        foreach (var t in toks)
        {
            var junk = t.Kind is Kind.Comment or Kind.Whitespace;
            if (!junk)
            {
                if (!firstKwSeen)
                {
                    isCreate = t.Kind == Kind.Keyword && t.Text.Equals("CREATE", StringComparison.OrdinalIgnoreCase);
                    firstKwSeen = true;
                }

                if (isCreate && t.Kind == Kind.Keyword && t.Text.Equals("TRIGGER", StringComparison.OrdinalIgnoreCase)) inTrigger = true;

                if (inTrigger)
                {
                    if (t.Kind == Kind.Keyword)
                    {
                        if (t.Text.Equals("BEGIN", StringComparison.OrdinalIgnoreCase)
                         || t.Text.Equals("CASE", StringComparison.OrdinalIgnoreCase)) depth++;
                        else if (t.Text.Equals("END", StringComparison.OrdinalIgnoreCase) && depth > 0) depth--;
                    }
                }
            }

            if (t.Kind == Kind.Punct && t.Text == ";" && depth == 0)
            {
                Flush(t.End);
                // depth is already 0 here, so this clears all per-statement state before the next
                // statement's first keyword.
                firstKwSeen = isCreate = inTrigger = false;
            }
            else current.Add(t);
        }
        // Text after the last ';' becomes a final statement ending at the input length; if it
        // holds only whitespace or comments nothing is added.
        Flush(sql.Length);
        return result;
    }

    /// <summary>Split SQL into its top-level statements (with exact offsets).</summary>
    public static IReadOnlyList<Statement> Statements(string sql) =>
        SplitStatements(sql).Select(c => c.Statement).ToList();

    /// <summary>
    /// The statement that offset <paramref name="cursor"/> belongs to.
    /// </summary>
    public static Statement? StatementAt(int cursor, string sql)
    {
        var chunks = SplitStatements(sql);
        for (var i = 0; i < chunks.Count; i++)
        {
            // Chunk i owns cursor positions after the previous chunk's end up to and including its
            // own end, and the first chunk also owns 0. For "SELECT 1; SELECT 2" the ends are 9
            // and 18, so cursor 9, just after the ';', picks the first statement and 10 the
            // second.
            var chunkStart = i == 0 ? 0 : chunks[i - 1].ChunkEnd;
            if (cursor >= chunkStart && cursor <= chunks[i].ChunkEnd && (cursor > chunkStart || i == 0))
                return chunks[i].Statement;
        }
        // A cursor past every chunk end, as in trailing whitespace after the final ';', falls back
        // to the last statement; null comes only when the text holds no statement.
        return chunks.Count > 0 ? chunks[^1].Statement : null;
    }

    // ---- query parameters (:name) ---------------------------------------

    /// <summary>A <c>:name</c> parameter occurrence; Start..End covers the leading colon.</summary>
    public readonly record struct Parameter(string Name, int Start, int End);

    public static IReadOnlyList<Parameter> ParameterTokens(string sql)
    {
        var toks = Tokens(sql);   // already skips comments and string literals
        var result = new List<Parameter>();
        var n = toks.Count;
        var i = 0;
        while (i < n)
        {
            var t = toks[i];
            var text = t.Text;
            // ':' (not ':=' or '::'): name is an adjacent identifier-ish token;
            // skipped when the colon directly follows an identifier or number.
            if (t.Kind == Kind.Op && text == ":" && i + 1 < n
                && toks[i + 1].Kind is Kind.Identifier or Kind.Keyword
                && toks[i + 1].Start == t.End
                && !(i > 0 && toks[i - 1].Kind is Kind.Identifier or Kind.Number && toks[i - 1].End == t.Start))
            {
                // Keyword-named parameters count too, so ":limit" yields "limit"; the span runs
                // from the colon through the name, so Substitute replaces both.
                result.Add(new Parameter(toks[i + 1].Text, t.Start, toks[i + 1].End));
                i += 2;
                continue;
            }
            // ${name}
            if (t.Kind == Kind.Punct && text == "$" && i + 3 < n
                && toks[i + 1].Text == "{"
                && toks[i + 2].Kind is Kind.Identifier or Kind.Keyword
                && toks[i + 3].Text == "}"
                && toks[i + 1].Start == t.End && toks[i + 3].End == toks[i + 2].End + 1)
            {
                // The '$' is Punct because '{' cannot open a dollar quote; since whitespace tokens
                // stay in toks, "${ x }" fails the sequence and only the exact "${name}" form
                // matches, with the span covering '$' through '}'.
                result.Add(new Parameter(toks[i + 2].Text, t.Start, toks[i + 3].End));
                i += 4;
                continue;
            }
            i++;
        }
        return result;
    }

    /// <summary>
    /// Duplicate names collapse to one entry, compared case-sensitively, so ":id" and ":ID" are two
    /// parameters.
    /// </summary>
    public static IReadOnlyList<string> Parameters(string sql) =>
        ParameterTokens(sql).Select(p => p.Name).Distinct().ToList();

    /// <summary>
    /// Copies the text between parameter spans and replaces each span with value(name), calling
    /// value once per occurrence and inserting its result verbatim; with value returning "1", "a=:x
    /// and b=${y}" becomes "a=1 and b=1". Spans arrive in source order without overlap, so pos
    /// never passes p.Start.
    /// </summary>
    public static string Substitute(string sql, Func<string, string> value)
    {
        var b = new StringBuilder();
        var pos = 0;
        foreach (var p in ParameterTokens(sql))
        {
            b.Append(sql, pos, p.Start - pos);
            b.Append(value(p.Name));
            pos = p.End;
        }
        b.Append(sql, pos, sql.Length - pos);
        return b.ToString();
    }

    /// <summary>Whether a statement should need confirmation before running.</summary>
    public static bool IsUnsafe(string statement)
    {
        // Whitespace and comments are dropped first so a leading comment does not hide the first
        // keyword; with no tokens, or a first token that is not a keyword, the result is false.
        var toks = Tokens(statement).Where(t => t.Kind is not (Kind.Whitespace or Kind.Comment)).ToList();
        if (toks.Count == 0 || toks[0].Kind != Kind.Keyword) return false;
        var first = toks[0].Text.ToUpperInvariant();
        if (first is "DROP" or "TRUNCATE") return true;
        if (first is not ("DELETE" or "UPDATE")) return false;

        // DELETE or UPDATE needs confirmation unless WHERE appears outside parentheses: "DELETE
        // FROM t WHERE id IN (…)" returns false, while "UPDATE t SET a=(SELECT b FROM u WHERE c)"
        // returns true because its only WHERE is at depth 1.
        var depth = 0;
        for (var i = 1; i < toks.Count; i++)
        {
            var t = toks[i];
            var text = t.Text;
            if (t.Kind == Kind.Punct)
            {
                if (text == "(") depth++;
                else if (text == ")") depth--;
            }
            if (depth == 0 && t.Kind == Kind.Keyword && text.ToUpperInvariant() == "WHERE") return false;
        }
        return true;
    }

    /// <summary>
    /// Map each referenced table name and each alias to the table name it
    /// refers to. Keys and values are unquoted.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Aliases(string sql)
    {
        // Depth only limits comma handling; FROM and JOIN inside subqueries are still read into
        // the same map. For "SELECT * FROM a x, b AS y JOIN c ON …" a and x map to a, b and y to
        // b, and c to c; a repeated key is overwritten.
        var toks = Tokens(sql).Where(t => t.Kind is not (Kind.Whitespace or Kind.Comment)).ToList();
        var result = new Dictionary<string, string>();
        var i = 0;
        var depth = 0;
        var inFromList = false;   // JOIN / comma-separated FROM list

        while (i < toks.Count)
        {
            var t = toks[i];
            var text = t.Text;
            var upper = text.ToUpperInvariant();
            if (t.Kind == Kind.Punct)
            {
                if (text == "(") depth++;
                else if (text == ")") depth = Math.Max(0, depth - 1);
            }

            // UPDATE and INTO read one table reference but do not open a comma list.
            if (t.Kind == Kind.Keyword && upper is "FROM" or "JOIN" or "UPDATE" or "INTO")
            {
                inFromList = upper is "FROM" or "JOIN";
                i = ReadTableRef(toks, i + 1, sql, result);
                continue;
            }
            if (inFromList && depth == 0 && t.Kind == Kind.Punct && text == ",")
            {
                i = ReadTableRef(toks, i + 1, sql, result);
                continue;
            }
            // These clause keywords end the FROM list, so later commas, as in a select list or
            // GROUP BY, are not read as tables.
            if (t.Kind == Kind.Keyword && upper is "WHERE" or "GROUP" or "ORDER" or "LIMIT" or "UNION"
                or "HAVING" or "VALUES" or "SELECT" or "SET" or "RETURNING") inFromList = false;
            i++;
        }
        return result;
    }

    /// <summary>
    /// Returns the index to resume at; a non-identifier first token returns start unchanged so the
    /// caller still processes it, such as the '(' of a derived table, keeping depth right.
    /// </summary>
    private static int ReadTableRef(IReadOnlyList<Token> toks, int start, string sql, Dictionary<string, string> result)
    {
        var i = start;
        if (i >= toks.Count || toks[i].Kind != Kind.Identifier) return i;
        var name = Unquote(toks[i].Text);
        i++;
        // Only the last part of a dotted name is kept, so "public.users u" maps both users and u
        // to users.
        while (i + 1 < toks.Count && toks[i].Kind == Kind.Punct && toks[i].Text == "."
               && toks[i + 1].Kind == Kind.Identifier)
        {
            name = Unquote(toks[i + 1].Text);
            i += 2;
        }

        // Function call or CTE body — not a real table reference.
        if (i < toks.Count && toks[i].Kind == Kind.Punct && toks[i].Text == "(") return i;

        result[name] = name;
        if (i < toks.Count && toks[i].Kind == Kind.Keyword && toks[i].Text.ToUpperInvariant() == "AS") i++;
        // Only an Identifier counts as an alias, so a following keyword such as WHERE, ON or JOIN
        // is left for the caller.
        if (i < toks.Count && toks[i].Kind == Kind.Identifier)
        {
            result[Unquote(toks[i].Text)] = name;
            i++;
        }
        return i;
    }

    /// <summary>
    /// Strips one pair of double quotes or backticks; doubled inner quotes stay as written.
    /// </summary>
    private static string Unquote(string s) =>
        s.Length >= 2 && s.StartsWith('"') && s.EndsWith('"') ? DropFirstLast(s)
        : s.StartsWith('`') && s.EndsWith('`') ? DropFirstLast(s)
        : s;

    /// <summary>
    /// A lone backtick token, left by an unterminated quoted identifier at the end of input,
    /// becomes an empty string.
    /// </summary>
    private static string DropFirstLast(string s) => s.Length > 1 ? s[1..^1] : "";

    public static string Format(string sql)
    {
        var toks = Tokens(sql);
        // Output is rebuilt from non-whitespace tokens; source spacing survives only through
        // spaceBefore, which decides whether operators, '(' and other punctuation stay glued.
        var code = toks.Where(t => t.Kind != Kind.Whitespace).ToList();
        var spaceBefore = new HashSet<int>();
        // This records the start of every token that follows whitespace.
        for (var k = 0; k < toks.Count; k++)
            if (toks[k].Kind == Kind.Whitespace && k + 1 < toks.Count) spaceBefore.Add(toks[k + 1].Start);

        var sb = new StringBuilder();
        // indent counts open parentheses, and keyword line breaks happen only at depth 0, so
        // subqueries stay on one line.
        var indent = 0;
        var inSel = false;
        var lineStart = true;
        // Keywords and identifiers are stored uppercased, other tokens raw, and a comment resets
        // it to "".
        var prev = "";   // previous significant token, for spacing decisions

        // Trailing spaces are removed before the newline so no line ends in a space, then the new
        // line is indented by ind spaces.
        void Break(int ind = 0)
        {
            while (sb.Length > 0 && sb[^1] == ' ') sb.Length--;
            sb.Append('\n').Append(' ', ind);
            lineStart = true;
        }
        void Put(string s, bool spaced = true)
        {
            // One space separates tokens unless at line start, spacing is off, a space is already
            // there, or the last character is '('.
            if (!lineStart && spaced && sb.Length > 0 && sb[^1] != ' ' && sb[^1] != '(') sb.Append(' ');
            sb.Append(s);
            lineStart = false;
        }

        for (var i = 0; i < code.Count; i++)
        {
            var t = code[i];
            var text = t.Text;
            var upper = text.ToUpperInvariant();
            // A name written right after a parameter prefix (:name, @name, ${name}, $1) stays on it.
            var prefixed = prev is ":" or "@" or "$" or "{" && !spaceBefore.Contains(t.Start);

            switch (t.Kind)
            {
                // A keyword after '.' or a parameter prefix is a name, handled with identifiers below.
                case Kind.Keyword when prev != "." && !prefixed:
                    if (indent == 0)
                    {
                        // The first SELECT, or one after "(", UNION, ALL, INTERSECT, EXCEPT or AS,
                        // stays on the current line, so "UNION ALL SELECT" shares one line.
                        if (upper == "SELECT" && sb.Length > 0 && prev != "(" && prev != "UNION"
                            && prev != "ALL" && prev != "INTERSECT" && prev != "EXCEPT" && prev != "AS") Break();
                        else if (upper is "FROM" or "WHERE" or "GROUP" or "ORDER" or "LIMIT" or "UNION"
                                 or "HAVING" or "OFFSET" or "EXCEPT" or "VALUES" or "INTERSECT" or "RETURNING" or "SET") Break();
                        else if (upper is "JOIN" or "LEFT" or "FULL" or "RIGHT" or "INNER" or "CROSS" or "NATURAL"
                                 && prev is not ("LEFT" or "FULL" or "RIGHT" or "INNER" or "CROSS" or "OUTER" or "NATURAL")) Break();
                        else if ((upper == "AND" || upper == "OR") && sb.Length > 0 && prev != "BETWEEN" && !PrevWordIsBetweenOperand(code, i)) Break(2);
                        // inSel marks the top-level select list, where commas break lines; the
                        // clause keywords on the next line end it.
                        if (upper == "SELECT") inSel = true;
                        if (upper is "FROM" or "WHERE" or "GROUP" or "ORDER" or "UNION" or "LIMIT" or "INTERSECT" or "EXCEPT") inSel = false;
                    }
                    // After "::" the keyword is glued and uppercased, so "x::interval" becomes
                    // "x::INTERVAL".
                    Put(upper, prev != "::");
                    prev = upper;
                    break;
                case Kind.Op:
                    if (text is "<=" or "<>" or ">=" or "!=" or "||" or "<" or "=" or ">")
                    {
                        // Comparison operators get a space on each side: Put adds the leading one
                        // and Append the trailing one.
                        Put(text); sb.Append(' '); lineStart = false;
                    }
                    else if (text == "::") Put(text, false);
                    else if (spaceBefore.Contains(t.Start)) { Put(text); }   // keep own-line operators
                    else Put(text, false);
                    prev = text;
                    break;
                case Kind.Punct:
                    switch (text)
                    {
                        case "(":
                            // '(' is spaced only if whitespace preceded it in the source or it
                            // follows IN, AS, VALUES or EXISTS, so "count(*)" stays glued while
                            // "IN (" keeps its space.
                            Put("(", spaceBefore.Contains(t.Start) || prev is "IN" or "AS" or "VALUES" or "EXISTS");
                            indent++;
                            break;
                        case ")":
                            indent--; Put(")", false);
                            break;
                        case ",":
                            Put(",", false);
                            // Seven spaces is the width of "SELECT ", so each further select item
                            // lines up under the first.
                            if (indent == 0 && inSel) Break(7);
                            else sb.Append(' ');
                            break;
                        case ";":
                            // This Break and the one before the next top-level SELECT leave a
                            // blank line, so "SELECT 1; SELECT 2" becomes "SELECT 1;" and "SELECT
                            // 2" with an empty line between.
                            Put(";", false); Break();
                            break;
                        case ".":
                            // '.' is glued on both sides; prev is set here because continue skips
                            // the shared prev assignment below.
                            Put(".", false); prev = "."; lineStart = false;
                            continue;
                        default:
                            Put(text, spaceBefore.Contains(t.Start));
                            break;
                    }
                    prev = text;
                    break;
                case Kind.Comment:
                    Put(text);
                    // A line comment must end its line or the following tokens would be commented
                    // out; inside a top-level select list the next line keeps the 7-space
                    // alignment.
                    if (text.StartsWith("--")) Break(indent == 0 && inSel ? 7 : 0);
                    // Clearing prev keeps the next token from being glued as if it followed '.' or
                    // a parameter prefix.
                    prev = "";
                    break;
                default:
                    // Identifiers after '.', "::" or a parameter prefix are glued, so a.b, x::int,
                    // :name, @name, ${name} and $1 stay intact.
                    Put(text, prev != "." && prev != "::" && !prefixed && (sb.Length == 0 || sb[^1] != '.'));
                    prev = upper;
                    break;
            }
        }
        // Trim drops the newline left by a leading clause keyword or a final ';'.
        return sb.ToString().Trim();
    }

    private static bool PrevWordIsBetweenOperand(IReadOnlyList<Token> toks, int i)
    {
        // Looks back at most four tokens for BETWEEN, stopping at an AND, OR or WHERE keyword; "x
        // BETWEEN 1 + 2 AND 5" finds it at the fourth step, while a longer first operand leaves
        // that AND to break like any other.
        for (int j = i - 1, steps = 0; j >= 0 && steps < 4; j--, steps++)
        {
            var u = toks[j].Text.ToUpperInvariant();
            if (u == "BETWEEN") return true;
            if (toks[j].Kind == Kind.Keyword && u is "AND" or "OR" or "WHERE") return false;
        }
        return false;
    }
}
