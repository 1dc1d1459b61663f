// Stands in for a MongoDB server (mongod), which has no package on these machines. It speaks the
// wire protocol (OP_MSG, and OP_QUERY for the driver's first hello; no compression, no
// authentication) on a loopback port, keeps its databases and collections in memory, and answers
// exactly the commands EasyDB's MongoDbConnection makes the driver send: hello/isMaster, buildInfo,
// ping, listDatabases, listCollections, find/getMore/killCursors, explain of a find, aggregate as
// countDocuments builds it, insert, update ($set, $unset), delete, listIndexes, currentOp, killOp
// and endSessions; and create and drop of a collection, which the mongorestore stand-in
// (stubs/MongoTools) sends.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace EasyDB.Stubs;

/// <summary>An in-memory MongoDB server on 127.0.0.1. <see cref="Start"/> with port 0 picks a free port.</summary>
public sealed class MongoStandIn : IDisposable
{
    private const string Version = "7.0.0";

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _lock = new();
    // database → collection → documents, in insertion order.
    private readonly Dictionary<string, Dictionary<string, List<BsonDocument>>> _databases = [];
    private readonly Dictionary<long, (string Ns, List<BsonDocument> Left)> _cursors = [];
    private readonly ConcurrentDictionary<int, (BsonDocument Op, DateTime Started)> _running = [];
    private long _nextCursor;
    private int _nextOp, _nextConnection, _nextRequest;

    public int Port { get; }

    private MongoStandIn(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public static MongoStandIn Start(int port) => new(port);

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
                _ = ServeAsync(await _listener.AcceptTcpClientAsync(_stop.Token));
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { }
    }

    /// <summary>One client connection: read a message, answer it, until the client hangs up.</summary>
    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var connection = Interlocked.Increment(ref _nextConnection);
        var remote = client.Client.RemoteEndPoint?.ToString() ?? "";
        var header = new byte[16];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header, _stop.Token);
                var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header) - 16];
                await stream.ReadExactlyAsync(body, _stop.Token);
                var requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                var opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                var reader = new BinaryReader(new MemoryStream(body));
                byte[] reply;
                if (opCode == 2013)
                {
                    // OP_MSG: flag bits, then a body section (kind 0) and document sequences
                    // (kind 1) that become arrays in the command, e.g. insert's "documents".
                    var flags = reader.ReadUInt32();
                    var end = body.Length - ((flags & 1) != 0 ? 4 : 0);
                    var command = new BsonDocument();
                    var sequences = new List<(string, BsonArray)>();
                    while (reader.BaseStream.Position < end)
                    {
                        if (reader.ReadByte() == 0) { command = ReadDocument(reader); continue; }
                        var sectionEnd = reader.BaseStream.Position + reader.ReadInt32();
                        var name = ReadCString(reader);
                        var docs = new BsonArray();
                        while (reader.BaseStream.Position < sectionEnd) docs.Add(ReadDocument(reader));
                        sequences.Add((name, docs));
                    }
                    foreach (var (name, docs) in sequences) command[name] = docs;
                    var response = Handle(command.GetValue("$db", "admin").AsString, command, connection, remote);
                    reply = Message(requestId, 2013, w => { w.Write(0u); w.Write((byte)0); w.Write(response.ToBson()); });
                }
                else if (opCode == 2004)
                {
                    // OP_QUERY on "<db>.$cmd", which the driver uses for its first hello only.
                    reader.ReadInt32();
                    var ns = ReadCString(reader);
                    reader.ReadInt64();
                    var query = ReadDocument(reader);
                    if (query.TryGetValue("$query", out var wrapped)) query = wrapped.AsBsonDocument;
                    var response = Handle(ns[..ns.IndexOf('.')], query, connection, remote);
                    // OP_REPLY: flags, cursor id 0, starting at 0, one document.
                    reply = Message(requestId, 1, w => { w.Write(0); w.Write(0L); w.Write(0); w.Write(1); w.Write(response.ToBson()); });
                }
                else break;
                await stream.WriteAsync(reply, _stop.Token);
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    private static BsonDocument ReadDocument(BinaryReader reader)
    {
        var size = reader.ReadInt32();
        reader.BaseStream.Position -= 4;
        return BsonSerializer.Deserialize<BsonDocument>(reader.ReadBytes(size));
    }

    private static string ReadCString(BinaryReader reader)
    {
        var bytes = new List<byte>();
        for (byte b; (b = reader.ReadByte()) != 0;) bytes.Add(b);
        return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
    }

    private byte[] Message(int responseTo, int opCode, Action<BinaryWriter> write)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(0);
        w.Write(Interlocked.Increment(ref _nextRequest));
        w.Write(responseTo);
        w.Write(opCode);
        write(w);
        ms.Position = 0;
        w.Write((int)ms.Length);
        return ms.ToArray();
    }

    /// <summary>A failed command: the reply carries ok 0 with the server's message, code and code name.</summary>
    private sealed class CommandError(int code, string codeName, string message) : Exception(message)
    {
        public BsonDocument Reply => new() { { "ok", 0.0 }, { "errmsg", Message }, { "code", code }, { "codeName", codeName } };
    }

    /// <summary>Runs one command, listed in currentOp while it runs.</summary>
    private BsonDocument Handle(string db, BsonDocument cmd, int connection, string client)
    {
        var opid = Interlocked.Increment(ref _nextOp);
        var ns = db + (cmd[0] is BsonString collection ? "." + collection.Value : "");
        _running[opid] = (new BsonDocument
        {
            { "opid", opid }, { "active", true }, { "op", "command" }, { "ns", ns }, { "command", cmd },
            { "client", client }, { "desc", "conn" + connection },
        }, DateTime.UtcNow);
        try
        {
            lock (_lock) return Run(db, cmd, connection);
        }
        catch (CommandError e) { return e.Reply; }
        finally { _running.TryRemove(opid, out _); }
    }

    private static BsonDocument Ok(BsonDocument? reply = null) => (reply ?? []).Add("ok", 1.0);

    private BsonDocument Run(string db, BsonDocument cmd, int connection)
    {
        var name = cmd.GetElement(0).Name;
        string Ns() => db + "." + cmd[0].AsString;
        switch (name)
        {
            case "hello" or "isMaster" or "ismaster":
                // No topologyVersion, so the driver polls instead of streaming; logical sessions
                // are on, so it sends lsid and ends its sessions when it closes.
                return Ok(new()
                {
                    { "helloOk", true }, { name == "hello" ? "isWritablePrimary" : "ismaster", true },
                    { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48_000_000 }, { "maxWriteBatchSize", 100_000 },
                    { "localTime", DateTime.UtcNow }, { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", connection },
                    { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false },
                });
            case "buildInfo" or "buildinfo":
                return Ok(new() { { "version", Version }, { "versionArray", new BsonArray { 7, 0, 0, 0 } }, { "maxBsonObjectSize", 16 * 1024 * 1024 } });
            case "ping" or "endSessions":
                return Ok();
            case "listDatabases":
            {
                var list = _databases.Select(d => new BsonDocument
                {
                    { "name", d.Key }, { "sizeOnDisk", d.Value.Values.Sum(c => c.Sum(x => (long)x.ToBson().Length)) },
                    { "empty", d.Value.Values.All(c => c.Count == 0) },
                }).ToList();
                return Ok(new() { { "databases", new BsonArray(list) }, { "totalSize", list.Sum(d => d["sizeOnDisk"].AsInt64) } });
            }
            case "listCollections":
            {
                var filter = cmd.GetValue("filter", new BsonDocument()).AsBsonDocument;
                var list = _databases.GetValueOrDefault(db)?.Keys.Select(c => new BsonDocument
                {
                    { "name", c }, { "type", "collection" }, { "options", new BsonDocument() },
                    { "info", new BsonDocument("readOnly", false) }, { "idIndex", IdIndex() },
                }).Where(c => Matches(c, filter)).ToList() ?? [];
                return Cursor(db + ".$cmd.listCollections", list, int.MaxValue);
            }
            case "listIndexes":
                if (Collection(db, cmd[0].AsString, false) is null) throw new CommandError(26, "NamespaceNotFound", "ns does not exist: " + Ns());
                return Cursor(Ns(), [IdIndex()], int.MaxValue);
            case "find":
            {
                var docs = Query(Collection(db, cmd[0].AsString, false) ?? [], cmd.GetValue("filter", new BsonDocument()).AsBsonDocument,
                    cmd.GetValue("sort", BsonNull.Value) as BsonDocument, cmd.GetValue("skip", 0).ToInt32(), Math.Abs(cmd.GetValue("limit", 0).ToInt32()));
                var projection = cmd.GetValue("projection", BsonNull.Value) as BsonDocument;
                return Cursor(Ns(), docs.Select(d => Project(d, projection)).ToList(), cmd.GetValue("batchSize", 101).ToInt32());
            }
            case "getMore":
            {
                var id = cmd[0].ToInt64();
                if (!_cursors.Remove(id, out var cursor)) throw new CommandError(43, "CursorNotFound", $"cursor id {id} not found");
                // The cursor keeps its id while documents remain.
                return Cursor(cursor.Ns, cursor.Left, cmd.GetValue("batchSize", int.MaxValue).ToInt32(), "nextBatch", id);
            }
            case "killCursors":
            {
                var ids = cmd["cursors"].AsBsonArray;
                var killed = ids.Where(i => _cursors.Remove(i.ToInt64())).ToList();
                return Ok(new()
                {
                    { "cursorsKilled", new BsonArray(killed) }, { "cursorsNotFound", new BsonArray(ids.Except(killed)) },
                    { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() },
                });
            }
            case "explain":
            {
                var find = cmd[0].AsBsonDocument;
                if (find.GetElement(0).Name != "find") throw new CommandError(2, "BadValue", "Only find can be explained here.");
                BsonDocument plan = new() { { "stage", "COLLSCAN" }, { "filter", find.GetValue("filter", new BsonDocument()) }, { "direction", "forward" } };
                // Each option the find has wraps the plan in its stage, innermost first.
                foreach (var (option, stage, field) in new[] { ("sort", "SORT", "sortPattern"), ("skip", "SKIP", "skipAmount"), ("limit", "LIMIT", "limitAmount"), ("projection", "PROJECTION_DEFAULT", "transformBy") })
                    if (find.TryGetValue(option, out var value)) plan = new() { { "stage", stage }, { field, value }, { "inputStage", plan } };
                return Ok(new()
                {
                    { "queryPlanner", new BsonDocument { { "namespace", db + "." + find[0].AsString }, { "parsedQuery", find.GetValue("filter", new BsonDocument()) }, { "winningPlan", plan }, { "rejectedPlans", new BsonArray() } } },
                    { "command", find }, { "serverInfo", new BsonDocument("version", Version) },
                });
            }
            case "aggregate":
            {
                IEnumerable<BsonDocument> docs = Collection(db, cmd[0].AsString, false) ?? [];
                foreach (var stage in cmd["pipeline"].AsBsonArray.Select(s => s.AsBsonDocument.GetElement(0)))
                {
                    var list = docs.ToList();
                    docs = stage.Name switch
                    {
                        "$match" => list.Where(d => Matches(d, stage.Value.AsBsonDocument)),
                        "$skip" => list.Skip(stage.Value.ToInt32()),
                        "$limit" => list.Take(stage.Value.ToInt32()),
                        // A group on a constant key with constant sums, the way a count is asked for;
                        // no input gives no group.
                        "$group" => list.Count == 0 ? [] : [new BsonDocument(stage.Value.AsBsonDocument.Select(f =>
                            f.Name == "_id" ? f : new BsonElement(f.Name, list.Count * f.Value["$sum"].ToInt32())))],
                        _ => throw new CommandError(40324, "Location40324", $"Unrecognized pipeline stage name: '{stage.Name}'"),
                    };
                }
                return Cursor(Ns(), docs.Select(d => d.DeepClone().AsBsonDocument).ToList(),
                    cmd.GetValue("cursor", new BsonDocument()).AsBsonDocument.GetValue("batchSize", 101).ToInt32());
            }
            case "insert":
            {
                var target = Collection(db, cmd[0].AsString, true)!;
                var errors = new BsonArray();
                var n = 0;
                foreach (var doc in cmd["documents"].AsBsonArray.Select(d => d.AsBsonDocument))
                {
                    if (!doc.Contains("_id")) doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                    if (target.Any(d => d["_id"].Equals(doc["_id"])))
                    {
                        errors.Add(new BsonDocument
                        {
                            { "index", n + errors.Count }, { "code", 11000 },
                            { "errmsg", $"E11000 duplicate key error collection: {Ns()} index: _id_ dup key: {{ _id: {doc["_id"].ToJson()} }}" },
                        });
                        // An ordered insert stops at its first error.
                        if (cmd.GetValue("ordered", true).ToBoolean()) break;
                        continue;
                    }
                    target.Add(doc);
                    n++;
                }
                var reply = Ok(new BsonDocument("n", n));
                if (errors.Count > 0) reply["writeErrors"] = errors;
                return reply;
            }
            case "update":
            {
                var target = Collection(db, cmd[0].AsString, true)!;
                int n = 0, modified = 0;
                foreach (var update in cmd["updates"].AsBsonArray.Select(u => u.AsBsonDocument))
                {
                    if (update.GetValue("upsert", false).ToBoolean()) throw new CommandError(2, "BadValue", "This stand-in does not upsert.");
                    var hits = target.Where(d => Matches(d, update["q"].AsBsonDocument)).Take(update.GetValue("multi", false).ToBoolean() ? int.MaxValue : 1).ToList();
                    foreach (var doc in hits)
                    {
                        var before = doc.DeepClone();
                        Apply(doc, update["u"].AsBsonDocument);
                        if (!before.Equals(doc)) modified++;
                    }
                    n += hits.Count;
                }
                return Ok(new() { { "n", n }, { "nModified", modified } });
            }
            case "delete":
            {
                var target = Collection(db, cmd[0].AsString, false) ?? [];
                var n = 0;
                foreach (var delete in cmd["deletes"].AsBsonArray.Select(d => d.AsBsonDocument))
                {
                    // limit 1 removes the first match only, 0 removes them all.
                    var hits = target.Where(d => Matches(d, delete["q"].AsBsonDocument)).Take(delete.GetValue("limit", 0).ToInt32() == 1 ? 1 : int.MaxValue).ToList();
                    target.RemoveAll(hits.Contains);
                    n += hits.Count;
                }
                return Ok(new BsonDocument("n", n));
            }
            case "create":
                if (Collection(db, cmd[0].AsString, false) is not null) throw new CommandError(48, "NamespaceExists", "Collection already exists. NS: " + Ns());
                Collection(db, cmd[0].AsString, true);
                return Ok();
            case "drop":
                // Dropping a collection that does not exist succeeds, as on MongoDB 7.0.
                _databases.GetValueOrDefault(db)?.Remove(cmd[0].AsString);
                return Ok(new BsonDocument("ns", Ns()));
            case "currentOp":
                return Ok(new BsonDocument("inprog", new BsonArray(_running.Values.OrderBy(r => r.Op["opid"].AsInt32).Select(r =>
                    r.Op.DeepClone().AsBsonDocument.Add("secs_running", (long)(DateTime.UtcNow - r.Started).TotalSeconds)))));
            case "killOp":
                // The operation is marked, as the server does; commands here finish before another
                // command starts, so there is nothing to interrupt.
                if (_running.TryGetValue(cmd.GetValue("op", 0).ToInt32(), out var op)) op.Op["killPending"] = true;
                return Ok(new BsonDocument("info", "attempting to kill op"));
            default:
                throw new CommandError(59, "CommandNotFound", $"no such command: '{name}'");
        }
    }

    private static BsonDocument IdIndex() => new() { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } };

    private List<BsonDocument>? Collection(string db, string name, bool create)
    {
        if (!_databases.TryGetValue(db, out var collections))
        {
            if (!create) return null;
            _databases[db] = collections = [];
        }
        if (!collections.TryGetValue(name, out var docs) && create) collections[name] = docs = [];
        return docs;
    }

    /// <summary>The page a cursor starts with; what is left stays under a new cursor id.</summary>
    private BsonDocument Cursor(string ns, List<BsonDocument> docs, int batchSize, string batch = "firstBatch", long id = 0)
    {
        if (docs.Count > batchSize) _cursors[id = id == 0 ? ++_nextCursor : id] = (ns, docs[batchSize..]);
        else id = 0;
        return Ok(new BsonDocument("cursor", new BsonDocument { { batch, new BsonArray(docs.Take(batchSize)) }, { "id", id }, { "ns", ns } }));
    }

    /// <summary>Matching documents, sorted (stable, by each key in turn), then skipped and limited
    /// (limit 0 means none).</summary>
    private static List<BsonDocument> Query(IEnumerable<BsonDocument> docs, BsonDocument filter, BsonDocument? sort, int skip, int limit)
    {
        docs = docs.Where(d => Matches(d, filter));
        if (sort is { ElementCount: > 0 })
            docs = docs.OrderBy(d => d, Comparer<BsonDocument>.Create((x, y) => sort
                .Select(k => (Lookup(x, k.Name) ?? BsonNull.Value).CompareTo(Lookup(y, k.Name) ?? BsonNull.Value) * (k.Value.ToInt32() < 0 ? -1 : 1))
                .FirstOrDefault(c => c != 0)));
        docs = docs.Skip(skip);
        return (limit > 0 ? docs.Take(limit) : docs).ToList();
    }

    /// <summary>An inclusion projection keeps the named fields and _id unless it is excluded; an
    /// exclusion projection drops the named fields. Returned documents are copies.</summary>
    private static BsonDocument Project(BsonDocument doc, BsonDocument? projection)
    {
        var include = projection?.Any(e => e.Name != "_id" && e.Value.ToBoolean()) == true;
        return new BsonDocument(doc.Where(e => projection is not null && projection.TryGetValue(e.Name, out var p) ? p.ToBoolean() : e.Name == "_id" || !include)
            .Select(e => new BsonElement(e.Name, e.Value.DeepClone())));
    }

    /// <summary>The value at a dotted path, or null when a step is missing.</summary>
    private static BsonValue? Lookup(BsonValue? value, string path)
    {
        foreach (var part in path.Split('.'))
            value = value is BsonDocument d && d.TryGetValue(part, out var next) ? next : null;
        return value;
    }

    /// <summary>A query filter: $and/$or of filters, and per field either a value (equality; a
    /// regular expression matches strings) or operators, all of which must hold.</summary>
    private static bool Matches(BsonDocument doc, BsonDocument filter) => filter.All(e => e.Name switch
    {
        "$and" => e.Value.AsBsonArray.All(f => Matches(doc, f.AsBsonDocument)),
        "$or" => e.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument)),
        _ when e.Name.StartsWith('$') => throw new CommandError(2, "BadValue", "unknown top level operator: " + e.Name),
        _ => Condition(Lookup(doc, e.Name), e.Value),
    });

    private static bool Condition(BsonValue? value, BsonValue condition)
    {
        if (condition is not BsonDocument { ElementCount: > 0 } ops || !ops.GetElement(0).Name.StartsWith('$'))
            return condition is BsonRegularExpression re ? value is BsonString s && re.ToRegex().IsMatch(s.Value) : Equal(value, condition);
        return ops.All(op => op.Name switch
        {
            "$eq" => Equal(value, op.Value),
            "$ne" => !Equal(value, op.Value),
            "$gt" => Compare(value, op.Value) > 0,
            "$gte" => Compare(value, op.Value) >= 0,
            "$lt" => Compare(value, op.Value) < 0,
            "$lte" => Compare(value, op.Value) <= 0,
            "$in" => op.Value.AsBsonArray.Any(x => Equal(value, x)),
            "$nin" => !op.Value.AsBsonArray.Any(x => Equal(value, x)),
            "$exists" => (value is not null) == op.Value.ToBoolean(),
            "$regex" => value is BsonString s && (op.Value as BsonRegularExpression
                ?? new BsonRegularExpression(op.Value.AsString, ops.GetValue("$options", "").AsString)).ToRegex().IsMatch(s.Value),
            "$options" => true,
            _ => throw new CommandError(2, "BadValue", "unknown operator: " + op.Name),
        });
    }

    /// <summary>Equality as the server has it: null also matches a missing field, numbers compare
    /// across types, and an array field matches when one of its elements does.</summary>
    private static bool Equal(BsonValue? value, BsonValue x) =>
        x.IsBsonNull ? value is null || value.IsBsonNull
        : value is BsonArray array && x is not BsonArray ? array.Any(v => Equal(v, x))
        : Compare(value, x) == 0;

    /// <summary>Only numbers with numbers and values of one type compare; otherwise null, which
    /// fails every comparison operator.</summary>
    private static int? Compare(BsonValue? a, BsonValue b) =>
        a is not null && (a.IsNumeric && b.IsNumeric || a.BsonType == b.BsonType) ? a.CompareTo(b) : null;

    /// <summary>$set and $unset, dotted paths creating sub-documents as needed.</summary>
    private static void Apply(BsonDocument doc, BsonDocument update)
    {
        foreach (var op in update)
            foreach (var field in op.Value.AsBsonDocument)
            {
                var parts = field.Name.Split('.');
                var parent = doc;
                foreach (var part in parts[..^1])
                {
                    if (parent.GetValue(part, BsonNull.Value) is not BsonDocument child) parent[part] = child = [];
                    parent = child;
                }
                if (op.Name == "$set") parent[parts[^1]] = field.Value;
                else if (op.Name == "$unset") parent.Remove(parts[^1]);
                else throw new CommandError(9, "FailedToParse", $"Unknown modifier: {op.Name}. Expected a valid update modifier or pipeline-style update specified as an array");
            }
    }
}

public static class Program
{
    /// <summary>Starts the stand-in by hand: the port is the first argument, else
    /// MONGO_STANDIN_PORT, else 27017; 0 picks a free one. Ctrl+C stops it.</summary>
    public static async Task Main(string[] args)
    {
        var port = int.Parse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("MONGO_STANDIN_PORT") ?? "27017");
        using var server = MongoStandIn.Start(port);
        Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{server.Port}");
        var stopped = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
        await stopped.Task;
    }
}
