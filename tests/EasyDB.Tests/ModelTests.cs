using EasyDB.Core.Model;

namespace EasyDB.Tests;

/// <summary>The SQL text rules the table and query tabs rest on.</summary>
public class ModelTests
{
    static FilterGroup Group(Conjunction c, params Filter[] filters) => new() { Conjunction = c, Filters = [.. filters] };

    [Fact]
    public void Filters_render_per_dialect_and_skip_incomplete_rows()
    {
        var groups = new[]
        {
            Group(Conjunction.Or,
                new Filter { Column = "name", Op = FilterOp.Contains, Value = "50%" },
                new Filter { Column = "age", Op = FilterOp.Gte, Value = "18" }),
            Group(Conjunction.And,
                new Filter { Column = "id", Op = FilterOp.InList, Value = "1, b" },
                new Filter { Column = "skipped", Op = FilterOp.Eq, Value = "" },
                new Filter { Column = "gone", Op = FilterOp.IsNull, Enabled = false }),
        };
        Assert.Equal("((\"name\"::text ILIKE E'%50\\\\%%' ESCAPE E'\\\\' OR \"age\" >= '18') AND (\"id\" IN ('1', 'b'))) AND (x > 1)",
            FilterSql.WhereClause(groups, Conjunction.And, "x > 1", SqlDialect.Postgres));
        Assert.Equal("(`name` LIKE '%50\\\\%%' ESCAPE '\\\\' OR `age` >= '18') OR (`id` IN ('1', 'b'))",
            FilterSql.WhereClause(groups, Conjunction.Or, "", SqlDialect.Mysql));
        Assert.Equal("{\"$and\":[{\"$or\":[{\"name\":{\"$regex\":\"50%\",\"$options\":\"i\"}},{\"age\":{\"$gte\":18}}]},{\"id\":{\"$in\":[1,\"b\"]}}]}",
            FilterSql.WhereClause(groups, Conjunction.And, "", SqlDialect.Mongo));
        Assert.Null(FilterSql.WhereClause([], Conjunction.And, " ", SqlDialect.Sqlite));
    }

    [Fact]
    public void Json_export_writes_numbers_and_a_non_finite_one_as_text()
    {
        Assert.Equal("[{\"f\":1.5},{\"f\":\"NaN\"}]",
            Exporters.Text(ExportFormat.Json, [new(0, "f", "float8")], [new(0, ["1.5"]), new(1, ["NaN"])], null, SqlDialect.Postgres, true));
    }

    [Fact]
    public void Page_and_count_queries_quote_and_page()
    {
        var t = new TableRef("app", "user\"s");
        Assert.Equal("SELECT \"id\", ctid FROM \"app\".\"user\"\"s\" WHERE a = 1 ORDER BY \"id\" DESC LIMIT 10 OFFSET 20",
            SqlDialect.Postgres.PageSql(t, ["id"], ["ctid"], " a = 1 ", [("id", false)], 10, 20));
        Assert.Equal("SELECT * FROM `app`.`user\"s` LIMIT 500 OFFSET 0", SqlDialect.Mysql.PageSql(t, []));
        Assert.Equal("db.getSiblingDB(\"app\").getCollection(\"user\\\"s\").find({\"a\":1}).sort({\"id\":1}).skip(5).limit(5)",
            SqlDialect.Mongo.PageSql(t, [], null, "{\"a\":1}", [("id", true)], 5, 5));
        Assert.Equal("SELECT count(*) FROM \"main\".\"t\" WHERE b", SqlDialect.Sqlite.CountSql(new TableRef("main", "t"), "b"));
    }

    [Fact]
    public void Pending_changes_become_ordered_statements_and_mongo_commands()
    {
        var p = new PendingChanges();
        p.Set(new RowKey(["2"]), "name", "O'Brien");
        p.Set(new RowKey(["2"]), "note", null);
        p.Delete(new RowKey(["1"]));
        p.Insert(new Dictionary<string, string?> { ["name"] = "new" });
        var t = new TableRef("public", "people");
        Assert.Equal([
            "DELETE FROM \"public\".\"people\" WHERE \"id\" = '1'",
            "UPDATE \"public\".\"people\" SET \"name\" = 'O''Brien', \"note\" = NULL WHERE \"id\" = '2'",
            "INSERT INTO \"public\".\"people\" (\"name\") VALUES ('new')"],
            p.Sql(t, RowIdentifier.PrimaryKey(["id"]), SqlDialect.Postgres));
        Assert.Equal("DELETE FROM \"public\".\"people\" WHERE ctid = '(0,1)'::tid",
            PendingOne(RowIdentifier.Ctid, "(0,1)", SqlDialect.Postgres));
        Assert.Equal("DELETE FROM \"public\".\"people\" WHERE rowid = '7'",
            PendingOne(RowIdentifier.RowId, "7", SqlDialect.Sqlite));

        var cmds = p.MongoCommands(new TableRef("shop", "people"), new Dictionary<string, string> { ["name"] = "string" });
        Assert.Equal("db.getSiblingDB(\"shop\").getCollection(\"people\").deleteOne({\"_id\":1})", cmds[0]);
        Assert.Equal("db.getSiblingDB(\"shop\").getCollection(\"people\").updateOne({\"_id\":2}, {\"$set\":{\"name\":\"O'Brien\",\"note\":null}})", cmds[1]);
        Assert.All(cmds, c => MongoCommand.Parse(c));
        p.Set(new RowKey(["3"]), "_id", "4");
        Assert.Throws<InvalidOperationException>(() => p.MongoCommands(new TableRef(null, "people"), new Dictionary<string, string>()));

        static string PendingOne(RowIdentifier id, string key, SqlDialect d)
        {
            var one = new PendingChanges();
            one.Delete(new RowKey([key]));
            return one.Sql(new TableRef("public", "people"), id, d)[0];
        }
    }

    [Fact]
    public void Statements_split_on_top_level_semicolons_and_unsafe_ones_are_flagged()
    {
        var sql = "select ';' as a; -- x;\nselect 2;\nCREATE TRIGGER t AFTER INSERT ON x FOR EACH ROW BEGIN SELECT 1; END;";
        var statements = SqlText.Statements(sql);
        Assert.Equal(3, statements.Count);
        Assert.Equal("select ';' as a", statements[0].Sql);
        Assert.StartsWith("CREATE TRIGGER", statements[2].Sql);
        Assert.EndsWith("END", statements[2].Sql);
        Assert.Equal("select 2", SqlText.StatementAt(sql.IndexOf("2"), sql)?.Sql);
        Assert.True(SqlText.IsUnsafe("DELETE FROM t"));
        Assert.True(SqlText.IsUnsafe("update t set a = (select b from c where d)"));
        Assert.False(SqlText.IsUnsafe("DELETE FROM t WHERE id = 1"));
        Assert.True(SqlText.IsUnsafe("/* c */ DROP TABLE t"));
        Assert.Equal("select 'x' where a = 5 and b = 5", SqlText.Substitute("select ':a' where a = :n and b = ${n}", n => n == "n" ? "5" : "?").Replace("':a'", "'x'"));
    }

    [Fact]
    public void Connection_strings_parse_into_configs()
    {
        var (pg, password) = ConnectionString.Parse("postgresql://app%40x:p%40ss@db.example:6543/sales?sslmode=require")!.Value;
        Assert.Equal((DatabaseKind.Postgres, "app@x", "p@ss", "db.example", 6543, "sales", SslMode.Require),
            (pg.Kind, pg.User, password, pg.Host, pg.Port, pg.Database, pg.SslMode));
        var my = ConnectionString.Parse("mariadb://root@localhost/shop")!.Value.Config;
        Assert.Equal((DatabaseKind.Mysql, 3306, "shop"), (my.Kind, my.Port, my.Database));
        var mongo = ConnectionString.Parse("mongodb+srv://u:p@cluster0.example/admin?tls=true")!.Value.Config;
        Assert.Equal(("true", "true", "cluster0.example"), (mongo.Extra["srv"], mongo.Extra["tls"], mongo.Host));
        Assert.Equal("mongodb+srv://u:p@cluster0.example/admin?tls=true", ConnectionString.Render(mongo, "p"));
        Assert.Null(ConnectionString.Parse("hello world"));
        Assert.Null(ConnectionString.Parse("https://example.com"));
    }

    [Fact]
    public void Csv_round_trips_quotes_separators_and_newlines_and_types_columns()
    {
        string?[][] rows = [["1", "a,b", "say \"hi\""], ["2", "line1\nline2", null]];
        var text = Csv.Serialize(rows, ["id", "text", "note"], ',');
        var back = Csv.Parse(text, ',');
        Assert.Equal(["id", "text", "note"], back[0]);
        Assert.Equal(["1", "a,b", "say \"hi\""], back[1]);
        Assert.Equal(["2", "line1\nline2", ""], back[2]);
        Assert.Equal(3, back.Count);
        Assert.Equal([["a", "b"], ["c", ""]], Csv.Parse("a\tb\r\n\r\nc\t\r\n", '\t'));
        // The CSV import types each new column by its values; an empty one does not count.
        var typed = Csv.Parse("2.5,true,2024-01-31,2024-01-31 10:00:00,\r\n3,FALSE,2024-02-01,2024-02-01 11:30:00,x\r\n", ',');
        Assert.Equal(["NUMERIC", "BOOLEAN", "DATE", "TIMESTAMP", "TEXT"],
            Enumerable.Range(0, 5).Select(i => DatabaseTools.InferType(SqlDialect.Postgres, typed.Select(r => r[i]))));
    }

    [Fact]
    public void Tab_state_saves_and_loads_with_legacy_filters_migrated()
    {
        var state = new TabState { Kind = TabKind.ForTable(new TableRef("s", "t", true)), Title = "t", PageSize = 50 };
        state.AddFilter(new Filter { Column = "a", Op = FilterOp.StartsWith, Value = "x" });
        var back = TabState.Load(state.Save());
        Assert.Equal(state.Kind, back.Kind);
        Assert.Equal(state.FilterGroups, back.FilterGroups);
        Assert.Equal(50, back.PageSize);
        Assert.Equal(TabKind.Pad, TabState.Load(new TabState { Kind = TabKind.Pad }.Save()).Kind);
        var legacy = TabState.Load("{\"kind\":{\"query\":{}},\"filters\":[{\"column\":\"b\",\"op\":\"is null\"}]}");
        Assert.Equal(TabKind.Query, legacy.Kind);
        Assert.Equal(FilterOp.IsNull, Assert.Single(Assert.Single(legacy.FilterGroups).Filters).Op);
        Assert.DoesNotContain("\"filters\":[{\"column\"", legacy.Save());
    }
}
