using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using EasyDB.Core.Model;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Driver;
using SslMode = EasyDB.Core.Model.SslMode;

namespace EasyDB.Core.Drivers;

/// <summary>
/// MongoDB connection. It is not ADO.NET: scripts are mongo-shell text, split by
/// <see cref="MongoCommand.Split"/> and read by <see cref="MongoCommand.Parse"/>, and each command
/// runs through the driver's own calls.
/// </summary>
public sealed class MongoDbConnection : IDatabaseConnection
{
    /// <summary>Sub-documents and arrays show as relaxed JSON, so they stay valid JSON (the
    /// session reads currentOp's "inprog" cell with a JSON parser) and parse back as shell values.</summary>
    private static readonly JsonWriterSettings Relaxed = new() { OutputMode = JsonOutputMode.RelaxedExtendedJson };
    private static readonly JsonWriterSettings Shell = new() { OutputMode = JsonOutputMode.Shell };

    private readonly MongoClient _client;
    private readonly string _database;

    private MongoDbConnection(MongoClient client, string database, string serverInfo)
    {
        _client = client;
        _database = database;
        ServerInfo = serverInfo;
    }

    public DatabaseKind Kind => DatabaseKind.Mongo;
    public SqlDialect Dialect => Model.Dialect.For(Kind);
    public string ServerInfo { get; }

    public static async Task<MongoDbConnection> OpenAsync(
        ConnectionConfig c, string host, int port, string? password, CancellationToken ct)
    {
        // The URI is the one the dump tools get: user, password, the database (which is also the
        // authentication source unless Extra names another), srv and the Extra options.
        var target = c.Clone();
        target.Host = host;
        target.Port = port;
        // Through an SSH tunnel the host is the tunnel's loopback end, which has no SRV record.
        if (c.Ssh is not null) target.Extra.Remove("srv");
        var settings = MongoClientSettings.FromConnectionString(ConnectionString.Render(target, password));
        settings.ApplicationName = "EasyDB";
        settings.ConnectTimeout = TimeSpan.FromSeconds(10);
        settings.ServerSelectionTimeout = TimeSpan.FromSeconds(10);
        // Prefer leaves TLS as the URI has it (on for mongodb+srv, off otherwise); Require
        // encrypts without checking the certificate, as it does for the other engines.
        if (c.SslMode != SslMode.Prefer) settings.UseTls = c.SslMode != SslMode.Disable;
        if (c.SslMode == SslMode.Require || c.Extra.GetValueOrDefault("tlsAllowInvalidCertificates") == "true")
            settings.AllowInsecureTls = true;
        // The driver ignores the tlsCAFile URI option, so a custom CA is checked here: the
        // server's chain must end at one of the file's certificates, and its name must match.
        var caFile = c.SslRootCert.Length > 0 ? c.SslRootCert : c.Extra.GetValueOrDefault("tlsCAFile") ?? "";
        if (caFile.Length > 0 && !settings.AllowInsecureTls)
        {
            var roots = new X509Certificate2Collection();
            roots.ImportFromPemFile(caFile);
            settings.SslSettings = new SslSettings
            {
                ServerCertificateValidationCallback = (_, cert, _, errors) =>
                {
                    if (cert is null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0) return false;
                    using var chain = new X509Chain();
                    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    chain.ChainPolicy.CustomTrustStore.AddRange(roots);
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    return chain.Build(new X509Certificate2(cert));
                },
            };
        }
        var client = new MongoClient(settings);
        try
        {
            // buildInfo is the first round trip, so a wrong host, port or password fails here.
            var info = await client.GetDatabase("admin").RunCommandAsync<BsonDocument>(new BsonDocument("buildInfo", 1), cancellationToken: ct);
            // Like the shell, commands without getSiblingDB use "test" when the config names no database.
            return new MongoDbConnection(client, c.Database.Length > 0 ? c.Database : "test", "MongoDB " + info.GetValue("version", "").ToString());
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    // One script at a time: the whole window shares one session.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _running;

    public async Task<IReadOnlyList<QueryResult>> ExecuteAsync(string script, int? rowLimit, CancellationToken ct)
    {
        var results = new List<QueryResult>();
        await _gate.WaitAsync(ct);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Volatile.Write(ref _running, cts);
        try
        {
            IReadOnlyList<string> commands;
            try { commands = MongoCommand.Split(script); }
            catch (FormatException e) { return [new QueryResult { Statement = script, Error = new DatabaseError(e.Message), Range = (0, script.Length) }]; }
            // Split trims its pieces and drops only whitespace and separators between them, so
            // each piece is found again right after the one before it.
            var end = 0;
            foreach (var text in commands)
            {
                var start = script.IndexOf(text, end, StringComparison.Ordinal);
                end = start + text.Length;
                var result = await RunCommandAsync(text, rowLimit, cts.Token) with { Range = (start, end) };
                results.Add(result);
                // The first error stops the script, so later commands never run after a failure.
                if (result.Error != null) break;
            }
        }
        finally
        {
            Volatile.Write(ref _running, null);
            _gate.Release();
        }
        return results;
    }

    private async Task<QueryResult> RunCommandAsync(string text, int? rowLimit, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var cmd = MongoCommand.Parse(text);
            var db = _client.GetDatabase(cmd.Database ?? _database);
            BsonDocument Arg(int i) => cmd.Args.Count > i ? cmd.Args[i].AsBsonDocument : new BsonDocument();
            var collection = cmd.Collection is null ? null : db.GetCollection<BsonDocument>(cmd.Collection);
            var chains = cmd.Chains;
            switch (cmd.Method)
            {
                case "find" when chains.Contains("explain"):
                {
                    var find = new BsonDocument { { "find", cmd.Collection }, { "filter", Arg(0) } };
                    if (cmd.Args.Count > 1) find["projection"] = Arg(1);
                    foreach (var name in new[] { "sort", "projection", "skip", "limit" })
                        if (chains.Contains(name)) find[name] = chains[name];
                    var plan = await db.RunCommandAsync<BsonDocument>(
                        new BsonDocument { { "explain", find }, { "verbosity", "queryPlanner" } }, cancellationToken: ct);
                    return Documents(text, [plan], false, sw);
                }
                case "find":
                {
                    var options = new FindOptions<BsonDocument, BsonDocument>();
                    if (chains.Contains("sort")) options.Sort = chains["sort"].AsBsonDocument;
                    if (chains.Contains("projection")) options.Projection = chains["projection"].AsBsonDocument;
                    else if (cmd.Args.Count > 1) options.Projection = Arg(1);
                    if (chains.Contains("skip")) options.Skip = chains["skip"].AsInt32;
                    if (chains.Contains("limit")) options.Limit = chains["limit"].AsInt32;
                    var docs = new List<BsonDocument>();
                    var truncated = false;
                    // Reading stops one document past the row limit, and disposing the cursor
                    // tells the server to drop the rest.
                    using (var cursor = await collection!.FindAsync(Arg(0), options, ct))
                        while (!truncated && await cursor.MoveNextAsync(ct))
                            foreach (var doc in cursor.Current)
                            {
                                if (rowLimit is { } limit && docs.Count >= limit) { truncated = true; break; }
                                docs.Add(doc);
                            }
                    return Documents(text, docs, truncated, sw);
                }
                case "countDocuments":
                {
                    var options = new CountOptions();
                    if (Arg(1).TryGetValue("skip", out var skip)) options.Skip = skip.ToInt64();
                    if (Arg(1).TryGetValue("limit", out var limit)) options.Limit = limit.ToInt64();
                    var n = await collection!.CountDocumentsAsync(Arg(0), options, ct);
                    return Documents(text, [new BsonDocument("count", n)], false, sw);
                }
                case "insertOne":
                    await collection!.InsertOneAsync(Arg(0), cancellationToken: ct);
                    return Affected(text, 1, sw);
                case "insertMany":
                {
                    var docs = cmd.Args[0].AsBsonArray.Select(v => v.AsBsonDocument).ToList();
                    await collection!.InsertManyAsync(docs, cancellationToken: ct);
                    return Affected(text, docs.Count, sw);
                }
                case "updateOne":
                {
                    var options = new UpdateOptions { IsUpsert = Arg(2).GetValue("upsert", false).ToBoolean() };
                    var r = await collection!.UpdateOneAsync(Arg(0), Arg(1), options, ct);
                    return Affected(text, r.MatchedCount + (r.UpsertedId is null ? 0 : 1), sw);
                }
                case "deleteOne":
                    return Affected(text, (await collection!.DeleteOneAsync(Arg(0), ct)).DeletedCount, sw);
                case "deleteMany":
                    return Affected(text, (await collection!.DeleteManyAsync(Arg(0), ct)).DeletedCount, sw);
                case "runCommand":
                    return Documents(text, [await db.RunCommandAsync<BsonDocument>(Arg(0), cancellationToken: ct)], false, sw);
                default:
                    throw new FormatException($"Unsupported MongoDB method .{cmd.Method}().");
            }
        }
        catch (OperationCanceledException)
        {
            return new QueryResult { Statement = text, Duration = sw.Elapsed, Error = DatabaseError.CancelledError };
        }
        // Everything else a command fails with is its error: the parser's FormatException, an
        // argument of the wrong shape, or what the server answered.
        catch (Exception e)
        {
            return new QueryResult { Statement = text, Duration = sw.Elapsed, Error = MapError(e) };
        }
    }

    /// <summary>The server's message with its numeric code in SqlState; an interrupted
    /// operation (killOp) counts as cancelled, and a lost server as a class-08 connection error.</summary>
    private static DatabaseError MapError(Exception e) => e switch
    {
        MongoCommandException c => new DatabaseError(c.ErrorMessage, SqlState: c.Code.ToString(), Cancelled: c.Code == 11601),
        MongoWriteException { WriteError: { } w } => new DatabaseError(w.Message, SqlState: w.Code.ToString()),
        MongoBulkWriteException { WriteErrors.Count: > 0 } b => new DatabaseError(b.WriteErrors[0].Message, SqlState: b.WriteErrors[0].Code.ToString()),
        MongoConnectionException or TimeoutException => new DatabaseError(e.Message, SqlState: "08006"),
        _ => new DatabaseError(e.Message),
    };

    private static QueryResult Affected(string text, long n, System.Diagnostics.Stopwatch sw) =>
        new() { Statement = text, AffectedRows = (int)n, Duration = sw.Elapsed };

    /// <summary>Documents as rows: one column per top-level field, <c>_id</c> first and the rest
    /// in the order they are first seen; a field a document lacks is a NULL cell.</summary>
    private static QueryResult Documents(string text, IReadOnlyList<BsonDocument> docs, bool truncated, System.Diagnostics.Stopwatch sw)
    {
        var names = FieldNames(docs);
        return new QueryResult
        {
            Statement = text,
            Columns = names.Select((n, i) => new ColumnMeta(i, n, TypeName(docs, n))).ToList(),
            Rows = docs.Select((d, r) => new ResultRow(r, names.Select(n => d.TryGetValue(n, out var v) ? Text(v) : null).ToArray())).ToList(),
            Duration = sw.Elapsed,
            Truncated = truncated,
        };
    }

    private static List<string> FieldNames(IEnumerable<BsonDocument> docs) =>
        docs.SelectMany(d => d.Names).Distinct().OrderBy(n => n == "_id" ? 0 : 1).ToList();

    /// <summary>The text a cell shows, read back by PendingChanges.MongoCommands and
    /// FilterOps.MongoValue: strings plain, numbers and booleans invariant, sub-documents and
    /// arrays as relaxed JSON, and every other value in shell form (ObjectId("…"), ISODate("…")).</summary>
    private static string? Text(BsonValue v) => v.BsonType switch
    {
        BsonType.Null => null,
        BsonType.String => v.AsString,
        BsonType.Boolean => v.AsBoolean ? "true" : "false",
        BsonType.Int32 or BsonType.Int64 or BsonType.Decimal128 => v.ToString(),
        // The shortest text that reads back as the same double, as the other engines show theirs.
        BsonType.Double => ValueFormat.Format(v.AsDouble, DatabaseKind.Mongo),
        BsonType.Document or BsonType.Array => v.ToJson(Relaxed),
        _ => v.ToJson(Shell),
    };

    /// <summary>The BSON type name ($type alias) of the field's first non-null value; PendingChanges
    /// keeps a "string" column's edits as strings.</summary>
    private static string TypeName(IEnumerable<BsonDocument> docs, string field) =>
        docs.Select(d => d.GetValue(field, BsonNull.Value)).FirstOrDefault(v => !v.IsBsonNull)?.BsonType switch
        {
            null => "null",
            BsonType.Double => "double",
            BsonType.String => "string",
            BsonType.Document => "object",
            BsonType.Array => "array",
            BsonType.Binary => "binData",
            BsonType.ObjectId => "objectId",
            BsonType.Boolean => "bool",
            BsonType.DateTime => "date",
            BsonType.RegularExpression => "regex",
            BsonType.Int32 => "int",
            BsonType.Timestamp => "timestamp",
            BsonType.Int64 => "long",
            BsonType.Decimal128 => "decimal",
            var other => char.ToLowerInvariant(other.ToString()![0]) + other.ToString()![1..],
        };

    public void Cancel()
    {
        // The token source is published for the running script only; cancelling it stops the
        // driver call in flight.
        try { Volatile.Read(ref _running)?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Metadata reads turn the server's errors into a DatabaseException.</summary>
    private static async Task<T> Read<T>(Func<Task<T>> read)
    {
        try { return await read(); }
        catch (Exception e) when (e is MongoException or TimeoutException) { throw new DatabaseException(MapError(e)); }
    }

    private IMongoDatabase Database(TableRef t) => _client.GetDatabase(t.Schema ?? _database);

    private static string DatabaseText(TableRef t) =>
        t.Schema is null ? "db" : $"db.getSiblingDB({Model.Dialect.JsonString(t.Schema)})";

    public Task<IReadOnlyList<SchemaInfo>> SchemaTreeAsync(CancellationToken ct) => Read<IReadOnlyList<SchemaInfo>>(async () =>
    {
        var schemas = new List<SchemaInfo>();
        // The server's own databases are left out.
        foreach (var name in (await (await _client.ListDatabaseNamesAsync(ct)).ToListAsync(ct)).Except(["admin", "local", "config"]))
        {
            var collections = await (await _client.GetDatabase(name).ListCollectionsAsync(cancellationToken: ct)).ToListAsync(ct);
            schemas.Add(new SchemaInfo(name, collections
                .Select(c => new TableInfo(new TableRef(name, c["name"].AsString, c.GetValue("type", "collection") == "view"), null))
                .OrderBy(t => t.Ref.Name, StringComparer.Ordinal).ToList()));
        }
        return schemas;
    });

    /// <summary>Collections have no fixed columns, so they are inferred from the first 100
    /// documents; a field missing from or null in any of them is nullable. <c>_id</c> is always
    /// there and is the key.</summary>
    public Task<IReadOnlyList<ColumnInfo>> ColumnsAsync(TableRef t, CancellationToken ct) => Read<IReadOnlyList<ColumnInfo>>(async () =>
    {
        var docs = await Database(t).GetCollection<BsonDocument>(t.Name)
            .Find(new BsonDocument()).Limit(100).ToListAsync(ct);
        var names = FieldNames(docs);
        if (!names.Contains("_id")) names.Insert(0, "_id");
        return names.Select((n, i) => new ColumnInfo(n,
            n == "_id" && docs.Count == 0 ? "objectId" : TypeName(docs, n),
            docs.Any(d => d.GetValue(n, BsonNull.Value).IsBsonNull),
            null, n == "_id" ? 1 : null, i + 1)).ToList();
    });

    public Task<RowIdentifier> RowIdentifierAsync(TableRef t, CancellationToken ct) =>
        Task.FromResult(t.IsView ? RowIdentifier.None : RowIdentifier.PrimaryKey(["_id"]));

    public Task<IReadOnlyList<IndexInfo>> IndexesAsync(TableRef t, CancellationToken ct) => Read<IReadOnlyList<IndexInfo>>(async () =>
    {
        var specs = await (await Database(t).GetCollection<BsonDocument>(t.Name).Indexes.ListAsync(ct)).ToListAsync(ct);
        return specs.Select(s =>
        {
            var name = s.GetValue("name", "").ToString()!;
            // The _id index is unique without saying so.
            return new IndexInfo(name, s["key"].AsBsonDocument.Names.ToList(),
                name == "_id_" || s.GetValue("unique", false).ToBoolean(), name == "_id_", CreateIndex(t, s));
        }).ToList();
    });

    /// <summary>The shell line that re-creates an index: its key, then every other option.</summary>
    private string CreateIndex(TableRef t, BsonDocument spec)
    {
        var options = new BsonDocument(spec.Where(e => e.Name is not ("key" or "v" or "ns")));
        return $"{Dialect.MongoCollection(t)}.createIndex({spec["key"].ToJson(Shell)}, {options.ToJson(Shell)})";
    }

    /// <summary>createCollection with the collection's options, then a createIndex line per
    /// index other than the implicit _id one.</summary>
    public Task<string> TableDdlAsync(TableRef t, CancellationToken ct) => Read(async () =>
    {
        var db = Database(t);
        var info = await (await db.ListCollectionsAsync(new ListCollectionsOptions { Filter = new BsonDocument("name", t.Name) }, ct)).FirstOrDefaultAsync(ct);
        var lines = new List<string>
        {
            $"{DatabaseText(t)}.createCollection({Model.Dialect.JsonString(t.Name)}, {(info?.GetValue("options", new BsonDocument()) ?? new BsonDocument()).ToJson(Shell)});",
        };
        // A view has no indexes of its own.
        if (info?.GetValue("type", "collection") != "view")
            foreach (var spec in await (await db.GetCollection<BsonDocument>(t.Name).Indexes.ListAsync(ct)).ToListAsync(ct))
                if (spec.GetValue("name", "") != "_id_")
                    lines.Add(CreateIndex(t, spec) + ";");
        return string.Join("\n", lines);
    });

    public ValueTask DisposeAsync()
    {
        _client.Dispose();
        _gate.Dispose();
        return ValueTask.CompletedTask;
    }
}
