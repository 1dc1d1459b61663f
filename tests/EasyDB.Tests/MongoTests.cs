/*
 * Opens a Mongo session through ConnectionFactory against a MongoStandIn server and seeds three
 * documents in shop.people. Both tests then check the schema calls and script execution against
 * those documents. InitializeAsync must run first. It builds the config from the server's port,
 * opens the connection with a secret store that returns nothing, and inserts the documents the
 * tests read. DisposeAsync closes the connection before it stops the server.
 */
using EasyDB.Core.Drivers;
using EasyDB.Core.Model;
using EasyDB.Core.Secrets;
using EasyDB.Stubs;

namespace EasyDB.Tests;

/// <summary>A MongoDB session opened by ConnectionFactory, running the shell text the app produces,
/// against the stand-in server (no authentication, so no password is stored).</summary>
public sealed class MongoTests : IAsyncLifetime
{
    /// <summary>
    /// Started on port 0; the port actually in use is read back through Port when the config is
    /// built.
    /// </summary>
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
    public async Task Mongo_schema_tree_and_metadata()
    {
        Assert.Equal("people", Assert.Single(await _db.SchemaTreeAsync(), s => s.Name == "shop").Tables.Single().Ref.Name);
        // Types and nullability come from the seeded documents. tags and since appear in only one
        // of the three, so they are nullable. _id is the only key column, at position 1.
        Assert.Equal(["_id:int:False:1", "name:string:False:", "age:int:False:", "tags:array:True:", "since:date:True:"],
            (await _db.ColumnsAsync(People)).Select(c => $"{c.Name}:{c.Type}:{c.Nullable}:{c.PkPosition}"));
        Assert.Equal(RowIdentifier.PrimaryKey(["_id"]), await _db.RowIdentifierAsync(People));
        Assert.True(Assert.Single(await _db.IndexesAsync(People)).Primary);
        Assert.Equal("db.getSiblingDB(\"shop\").createCollection(\"people\", { });", await _db.TableDdlAsync(People));
    }

    [Fact]
    public async Task Mongo_script_stops_at_the_first_parse_or_server_error()
    {
        var script = "db.people.find({}).explain() ;\n people.find(); db.people.find()";
        var bad = await _db.ExecuteAsync(script);
        Assert.Contains(bad[0].Columns, c => c.Name == "queryPlanner");
        Assert.Equal("Use db.<collection>.find({...}) or db.runCommand({...}).", bad[1].Error!.Message);
        // Range is the start and end offset of the trimmed statement in the script. people.find()
        // starts at 32, after the newline and its space, and its 13 characters end at 45, leaving
        // out the semicolon.
        Assert.Equal((32, 45), bad[1].Range);
        // The third statement never runs after the parse error, so only two results come back.
        Assert.Equal(2, bad.Count);
        // The insert clashes with the seeded _id 1, so the script stops there and deleteMany never
        // runs. The single result carries the server code 11000 as SqlState.
        var duplicate = Assert.Single(await _db.ExecuteAsync("db.people.insertOne({\"_id\":1}); db.people.deleteMany({})"));
        Assert.Equal("11000", duplicate.Error!.SqlState);
    }
}
