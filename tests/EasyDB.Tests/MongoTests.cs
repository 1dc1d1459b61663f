using System.Text.Json;
using EasyDB.Core.Drivers;
using EasyDB.Core.Model;
using EasyDB.Core.Secrets;
using EasyDB.Stubs;

namespace EasyDB.Tests;

/// <summary>A MongoDB session opened by ConnectionFactory, running the shell text the app produces,
/// against the stand-in server (no authentication, so no password is stored).</summary>
public sealed class MongoTests : IAsyncLifetime
{
    readonly MongoStandIn _server = MongoStandIn.Start(0);
    IDatabaseConnection _db = null!;
    static readonly TableRef People = new("shop", "people");

    public async Task InitializeAsync()
    {
        var c = ConnectionConfig.Create(DatabaseKind.Mongo, "mongo");
        c.Host = "127.0.0.1";
        c.Port = _server.Port;
        c.Database = "shop";
        _db = (await ConnectionFactory.OpenAsync(c, new NoSecrets(), null, default)).Connection;
        var seeded = await _db.ExecuteAsync("db.people.insertMany([{\"_id\":1,\"name\":\"Ann\",\"age\":31}," +
            "{\"_id\":2,\"name\":\"bob\",\"age\":17,\"tags\":[\"a\"]},{\"_id\":3,\"name\":\"Cid\",\"age\":45,\"since\":ISODate(\"2020-01-02T00:00:00Z\")}])");
        Assert.Equal(3, seeded.Single().AffectedRows);
    }

    sealed class NoSecrets : ISecretStore
    {
        public string? Get(string account) => null;
        public void Set(string account, string? value) { }
    }

    public async Task DisposeAsync()
    {
        await _db.DisposeAsync();
        _server.Dispose();
    }

    [Fact]
    public async Task Mongo_grid_filters_pages_counts_and_applies_edits()
    {
        var filter = FilterSql.MongoFilter([new FilterGroup { Conjunction = Conjunction.Or, Filters = [
            new Filter { Column = "age", Op = FilterOp.Gte, Value = "30" },
            new Filter { Column = "name", Op = FilterOp.StartsWith, Value = "B" }] }], Conjunction.And, "");
        var page = (await _db.ExecuteAsync(SqlDialect.Mongo.PageSql(People, [], null, filter, [("age", false)], 2, 0))).Single();
        Assert.Equal(["_id:int", "name:string", "age:int", "since:date"], page.Columns.Select(c => c.Name + ":" + c.TypeName));
        Assert.Equal(["3|Cid|45|ISODate(\"2020-01-02T00:00:00Z\")", "1|Ann|31|"], page.Rows.Select(r => string.Join("|", r.Values)));
        Assert.Equal("3", (await _db.ExecuteAsync(SqlDialect.Mongo.CountSql(People, filter))).Single().Rows[0].Values[0]);
        var capped = (await _db.ExecuteAsync("db.people.find().sort({\"_id\":1})", 2)).Single();
        Assert.True(capped.Truncated);
        Assert.Equal("[\"a\"]", capped.Rows[1].Values[3]);

        var p = new PendingChanges();
        p.Set(new RowKey(["1"]), "name", "42");
        p.Delete(new RowKey(["2"]));
        p.Insert(new Dictionary<string, string?> { ["_id"] = "4", ["name"] = "Dee", ["age"] = "20" });
        var applied = await _db.ExecuteAsync(string.Join(";\n", p.MongoCommands(People, page.Columns.ToDictionary(c => c.Name, c => c.TypeName))));
        Assert.Equal([1, 1, 1], applied.Select(r => r.AffectedRows));
        var rows = (await _db.ExecuteAsync(SqlDialect.Mongo.PageSql(People, [], null, null, [("_id", true)]))).Single().Rows;
        Assert.Equal(["1|42|31", "3|Cid|45", "4|Dee|20"], rows.Select(r => string.Join("|", r.Values.Take(3))));
        // The "string" column kept "42" a string, so the number 42 finds nothing.
        Assert.Equal("0", (await _db.ExecuteAsync(SqlDialect.Mongo.CountSql(People, FilterOp.Eq.Mongo("name", "42")))).Single().Rows[0].Values[0]);
    }

    [Fact]
    public async Task Mongo_schema_tree_metadata_and_server_activity()
    {
        Assert.Equal("MongoDB 7.0.0", _db.ServerInfo);
        Assert.Equal("people", Assert.Single(await _db.SchemaTreeAsync(), s => s.Name == "shop").Tables.Single().Ref.Name);
        Assert.Equal(["_id:int:False:1", "name:string:False:", "age:int:False:", "tags:array:True:", "since:date:True:"],
            (await _db.ColumnsAsync(People)).Select(c => $"{c.Name}:{c.Type}:{c.Nullable}:{c.PkPosition}"));
        Assert.Equal(RowIdentifier.PrimaryKey(["_id"]), await _db.RowIdentifierAsync(People));
        Assert.True(Assert.Single(await _db.IndexesAsync(People)).Primary);
        Assert.Equal("db.getSiblingDB(\"shop\").createCollection(\"people\", { });", await _db.TableDdlAsync(People));

        var ops = (await _db.ExecuteAsync("db.getSiblingDB(\"admin\").runCommand({\"currentOp\":1})")).Single();
        using var inprog = JsonDocument.Parse(ops.Rows.Single().Values[ops.Columns.Single(c => c.Name == "inprog").Index]!);
        var opid = inprog.RootElement.EnumerateArray().Single(o => o.GetProperty("command").TryGetProperty("currentOp", out _)).GetProperty("opid");
        Assert.Null((await _db.ExecuteAsync($"db.getSiblingDB(\"admin\").runCommand({{\"killOp\":1,\"op\":{opid}}})")).Single().Error);
    }

    [Fact]
    public async Task Mongo_script_stops_at_the_first_parse_or_server_error()
    {
        var script = "db.people.find({}).explain() ;\n people.find(); db.people.find()";
        var bad = await _db.ExecuteAsync(script);
        Assert.Contains(bad[0].Columns, c => c.Name == "queryPlanner");
        Assert.Equal("Use db.<collection>.find({...}) or db.runCommand({...}).", bad[1].Error!.Message);
        Assert.Equal((32, 45), bad[1].Range);
        Assert.Equal(2, bad.Count);
        var duplicate = Assert.Single(await _db.ExecuteAsync("db.people.insertOne({\"_id\":1}); db.people.deleteMany({})"));
        Assert.Equal("11000", duplicate.Error!.SqlState);
    }
}
