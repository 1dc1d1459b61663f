/*
 * Turns a Mongo shell command string into a MongoCommand record. Parse walks the text left to
 * right with one cursor: dotted or bracketed names build the collection, the first call becomes
 * the method, and later calls are stored in Chains. The local Group helper and Split share the
 * same quote and bracket tracking: Group cuts out one bracketed span, Split divides its inside
 * into top-level pieces, and Value reads each piece as relaxed JSON through BsonDocument.Parse.
 * Malformed input of any kind ends in a FormatException, or in a BsonValue cast error when an
 * argument has the wrong type.
 */
using MongoDB.Bson;

namespace EasyDB.Core.Model;

/// <summary>
/// A parsed Mongo shell command: <c>db.&lt;collection&gt;.&lt;method&gt;(args).chained(...)</c>,
/// also accepting a bracketed collection name, <c>getSiblingDB("database")</c>,
/// <c>getCollection("name")</c>, and <c>db.runCommand({...})</c>. <see cref="Chains"/> carries
/// whichever <c>.sort()</c> / <c>.project()</c> / <c>.projection()</c> / <c>.explain()</c> /
/// <c>.limit()</c> / <c>.skip()</c> modifiers the query chained.
/// </summary>
public sealed record MongoCommand(string? Database, string? Collection, string Method,
                                  IReadOnlyList<BsonValue> Args, BsonDocument Chains)
{
    /// <summary>
    /// Splits a sequence of top-level JSON-like texts (array elements, or method arguments)
    /// on the separator while ignoring separators inside nested strings or brackets.
    /// </summary>
    public static IReadOnlyList<string> Split(string text, char separator = ';')
    {
        var parts = new List<string>();
        var start = 0;
        var brackets = new Stack<char>();
        // A nonzero quote is the character that opened the current quoted span; inside it,
        // separators and brackets are ignored until the same character comes back unescaped.
        char quote = '\0';
        var escape = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quote != '\0')
            {
                if (escape) escape = false;
                else if (ch == '\\') escape = true;
                else if (ch == quote) quote = '\0';
                continue;
            }
            switch (ch)
            {
                // A slash opens a span exactly as a quote does, so commas and brackets between two
                // slashes are not split on.
                case '"' or '\'' or '/':
                    quote = ch;
                    break;
                case '(' or '[' or '{':
                    brackets.Push(ch);
                    break;
                case ')' or ']' or '}':
                    if (brackets.Count != 0)
                    {
                        var opener = brackets.Pop();
                        // A closer that matches the last opener is accepted; a closer with no
                        // opener or the wrong opener falls through to the throw.
                        if (ch == ')' && opener == '(' || ch == ']' && opener == '[' || ch == '}' && opener == '{')
                            break;
                    }
                    throw new FormatException("Unbalanced MongoDB command brackets.");
                case var _ when ch == separator && brackets.Count == 0:
                    // Empty pieces are dropped, so "{a:1},,{b:2}" split on ',' gives two items and
                    // a trailing separator adds nothing.
                    if (text[start..i].Trim() is { Length: > 0 } item)
                        parts.Add(item);
                    start = i + 1;
                    break;
            }
        }

        if (quote != '\0' || brackets.Count > 0) throw new FormatException("Unclosed MongoDB string or bracket.");
        if (text[start..].Trim() is { Length: > 0 } tail)
            parts.Add(tail);
        return parts;
    }

    /// <summary>One JSON-like value: an element of a bracketed array or one method argument,
    /// read as relaxed JSON.</summary>
    public static BsonValue Value(string text)
        => BsonDocument.Parse("{value:" + text + "}")["value"];

    /// <summary>Parses a shell command: the collection by dotted name, in brackets or via
    /// <c>getCollection</c>, then its method with relaxed-JSON arguments and any chained
    /// modifiers.</summary>
    public static MongoCommand Parse(string text)
    {
        // Every trailing semicolon is removed, and the second Trim clears any space left before
        // them, as in "db.x.find() ;".
        text = text.Trim().TrimEnd(';').Trim();
        if (!text.StartsWith("db.", StringComparison.Ordinal) && !text.StartsWith("db["))
            throw new FormatException("Use db.<collection>.find({...}) or db.runCommand({...}).");
        // Index 2 is the '.' or '[' that follows "db", so the loop below starts on a separator or
        // a bracket.
        var i = 2;
        string Group(char opener)
        {
            // The caller leaves i on the opening bracket; it is skipped here, and on return i sits
            // just past the matching closer.
            var start = ++i;
            var brackets = new Stack<char>();
            brackets.Push(opener);
            char quote = '\0';
            var escape = false;
            while (i < text.Length)
            {
                var ch = text[i++];
                if (quote != '\0')
                {
                    if (escape) escape = false;
                    else if (ch == '\\') escape = true;
                    else if (ch == quote) quote = '\0';
                    continue;
                }
                switch (ch)
                {
                    case '"' or '\'' or '/':
                        quote = ch;
                        continue;
                    case '(' or '[' or '{':
                        brackets.Push(ch);
                        break;
                }
                switch (ch)
                {
                    case ')' or ']' or '}':
                    {
                        // The stack starts holding the opener and the method returns as soon as it
                        // empties, so this Pop always has an element to take.
                        var opening = brackets.Pop();
                        if (opening != (ch == ']' ? '[' : ch == ')' ? '(' : '{')) throw new FormatException("Unbalanced brackets.");
                        // Since i has already moved past the closer, i - 1 excludes it: "({a:1})"
                        // yields "{a:1}".
                        if (brackets.Count == 0) return text[start..(i - 1)];
                        break;
                    }
                }
            }
            throw new FormatException("Unclosed MongoDB method or bracket.");
        }
        string? database = null;
        string? collection = null;
        string? method = null;
        IReadOnlyList<BsonValue> args = [];
        var chains = new BsonDocument();
        while (i < text.Length)
        {
            while (i < text.Length && (text[i] == '.' || char.IsWhiteSpace(text[i]))) i++;
            if (i >= text.Length) break;
            if (text[i] == '[')
            {
                if (method != null) throw new FormatException("Unexpected collection after method.");
                // A bracketed name replaces any collection read so far; for db["my coll"].find()
                // the quoted value becomes my coll.
                collection = Value(Group('[')).AsString;
                continue;
            }
            {
                var start = i;
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] is '$' or '-' or '_')) i++;
                if (i == start) throw new FormatException("Unexpected character in MongoDB command.");
                var identifier = text[start..i];
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                if (i == text.Length || text[i] != '(')
                {
                    if (method != null) throw new FormatException("Expected a chained method call.");
                    // Bare identifiers are joined with dots, so db.logs.archive.find() gives the
                    // collection "logs.archive".
                    collection = collection == null ? identifier : collection + "." + identifier;
                    continue;
                }
                // Arguments are split at top-level commas only: find({a:1},{b:1}) gives two
                // documents, and find() gives an empty list.
                var values = Split(Group('('), ',').Select(Value).ToList();
                if (method == null)
                {
                    if (identifier == "getSiblingDB")
                        database = values.Single().AsString;
                    else if (identifier == "getCollection")
                        collection = values.Single().AsString;
                    else
                    {
                        // Legacy shell names map to current method names; insert becomes
                        // insertMany only when its first argument is an array.
                        method = identifier switch
                        {
                            "count" => "countDocuments",
                            "remove" => "deleteMany",
                            "update" => "updateOne",
                            "insert" => values.FirstOrDefault() is { IsBsonArray: true } ? "insertMany" : "insertOne",
                            _ => identifier,
                        };
                        args = values;
                    }
                }
                else switch (identifier)
                {
                    case "toArray" or "pretty":
                        break;
                    case "sort" or "project" or "projection":
                        // Setting a key again replaces the earlier value, so the last .sort() or
                        // .project() wins; project and projection both write "projection".
                        chains[identifier == "sort" ? "sort" : "projection"] = values.Single().AsBsonDocument;
                        break;
                    case "skip" or "limit":
                        // Any numeric argument is converted, so limit(5) stores 5 and a negative
                        // count is rejected below.
                        var number = values.Single().ToInt32();
                        if (number < 0) throw new FormatException("Skip and limit must be non-negative.");
                        chains[identifier] = number;
                        break;
                    case "explain":
                        chains["explain"] = true;
                        break;
                    default:
                        throw new FormatException($"Unsupported chained method .{identifier}().");
                }
            }
        }
        // A command needs a method and, unless it is runCommand, a collection; runCommand with a
        // collection is refused.
        if (method == null || collection == null && method != "runCommand" || method == "runCommand" && collection != null)
            throw new FormatException("Choose a collection and method, or db.runCommand({...}).");
        return new(database, collection, method, args, chains);
    }
}
