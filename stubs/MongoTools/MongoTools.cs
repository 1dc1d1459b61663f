// Stands in for MongoDB's mongodump and mongorestore (the MongoDB Database Tools), which have no
// package on these machines. The scripts mongodump and mongorestore beside this file run it with
// their own name first. It takes what EasyDB's backup dialog passes: --config=<file> holding
// `uri: "<connection string>"`, --archive=<file>, --gzip, and --drop for mongorestore, and works
// through MongoDB.Driver against any server, such as stubs/MongoStandIn. mongodump writes the
// URI's database (all but admin, local and config when it names none); mongorestore puts every
// collection back under its own name, first dropping it with --drop. The archive is this pair's
// own format, a stream of BSON documents (gzip-compressed with --gzip): a {db, collection} header
// before each collection's {document} records.
using System.IO.Compression;
using System.Text.Json;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace EasyDB.Stubs;

public static class MongoTools
{
    public static async Task<int> Main(string[] args)
    {
        try
        {
            var tool = args.FirstOrDefault();
            if (tool is not ("mongodump" or "mongorestore")) throw new ArgumentException("Run as mongodump or mongorestore.");
            string? uri = null, archive = null;
            bool gzip = false, drop = false;
            foreach (var arg in args.Skip(1))
            {
                var (name, value) = arg.IndexOf('=') is var eq and > 0 ? (arg[..eq], arg[(eq + 1)..]) : (arg, "");
                switch (name)
                {
                    case "--config":
                        // A YAML line `uri: <value>`; a double-quoted value reads as a JSON string.
                        var line = File.ReadLines(value).Select(l => l.Trim()).First(l => l.StartsWith("uri:"))[4..].Trim();
                        uri = line.StartsWith('"') ? JsonSerializer.Deserialize<string>(line) : line;
                        break;
                    case "--archive" when value.Length > 0: archive = value; break;
                    case "--gzip": gzip = true; break;
                    case "--drop" when tool == "mongorestore": drop = true; break;
                    default: throw new ArgumentException("Unsupported option: " + arg);
                }
            }
            if (uri is null || archive is null) throw new ArgumentException("Give --config with a uri and --archive=<file>.");
            var url = MongoUrl.Create(uri);
            var client = new MongoClient(url);
            if (tool == "mongodump") await Dump(client, url.DatabaseName, archive, gzip);
            else await Restore(client, archive, gzip, drop);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"{DateTime.Now:O}\tFailed: {e.Message}");
            return 1;
        }
    }

    private static async Task Dump(MongoClient client, string? database, string path, bool gzip)
    {
        await using var file = File.Create(path);
        await using var output = gzip ? new GZipStream(file, CompressionLevel.Optimal) : (Stream)file;
        var databases = database is { Length: > 0 } ? [database]
            : (await (await client.ListDatabaseNamesAsync()).ToListAsync()).Except(["admin", "local", "config"]).ToList();
        foreach (var name in databases)
        {
            var db = client.GetDatabase(name);
            foreach (var collection in await (await db.ListCollectionNamesAsync()).ToListAsync())
            {
                if (collection.StartsWith("system.")) continue;
                output.Write(new BsonDocument { { "db", name }, { "collection", collection } }.ToBson());
                var count = 0;
                await (await db.GetCollection<BsonDocument>(collection).FindAsync(FilterDefinition<BsonDocument>.Empty))
                    .ForEachAsync(d => { output.Write(new BsonDocument("document", d).ToBson()); count++; });
                Console.Error.WriteLine($"{DateTime.Now:O}\tdone dumping {name}.{collection} ({count} documents)");
            }
        }
    }

    private static async Task Restore(MongoClient client, string path, bool gzip, bool drop)
    {
        await using var file = File.OpenRead(path);
        await using var input = gzip ? new GZipStream(file, CompressionMode.Decompress) : (Stream)file;
        IMongoCollection<BsonDocument>? target = null;
        var batch = new List<BsonDocument>();
        long total = 0;
        async Task Flush()
        {
            if (batch.Count == 0) return;
            await target!.InsertManyAsync(batch);
            total += batch.Count;
            batch.Clear();
        }
        var length = new byte[4];
        // Each record is one BSON document, which starts with its own length.
        while (await input.ReadAtLeastAsync(length, 4, throwOnEndOfStream: false) == 4)
        {
            var bytes = new byte[BitConverter.ToInt32(length)];
            length.CopyTo(bytes, 0);
            await input.ReadExactlyAsync(bytes.AsMemory(4));
            var record = BsonSerializer.Deserialize<BsonDocument>(bytes);
            if (record.TryGetValue("document", out var document))
            {
                batch.Add(document.AsBsonDocument);
                if (batch.Count == 1000) await Flush();
                continue;
            }
            await Flush();
            var db = client.GetDatabase(record["db"].AsString);
            var name = record["collection"].AsString;
            if (drop) await db.DropCollectionAsync(name);
            if (!await (await db.ListCollectionNamesAsync(new ListCollectionNamesOptions { Filter = new BsonDocument("name", name) })).AnyAsync())
                await db.CreateCollectionAsync(name);
            target = db.GetCollection<BsonDocument>(name);
            Console.Error.WriteLine($"{DateTime.Now:O}\trestoring {db.DatabaseNamespace.DatabaseName}.{name} from archive");
        }
        await Flush();
        Console.Error.WriteLine($"{DateTime.Now:O}\t{total} document(s) restored successfully.");
    }
}
