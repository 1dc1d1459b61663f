/*
 * Builds SQL text from editable column, index and foreign-key designs. Each design may hold the
 * database object it was loaded from. With no original table, it emits one CREATE TABLE followed
 * by CREATE INDEX statements. Otherwise it compares the designs with their Original records and
 * emits statements in this order: column adds, renames and changes; column drops; index drops; the
 * table rename; index creates; key drops; key adds. Unsupported edits throw before any text is
 * returned.
 */
namespace EasyDB.Core.Model;

public sealed class DesignColumn
{
    /// <summary>
    /// Null marks a column added in the designer. Otherwise the record is matched by reference
    /// against originalColumns, so unlisted originals are dropped.
    /// </summary>
    public ColumnInfo? Original { get; init; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "TEXT";
    public bool Nullable { get; set; } = true;
    public bool PrimaryKey { get; set; }
    public string Default { get; set; } = "";
}

public sealed class DesignIndex
{
    public IndexInfo? Original { get; init; }
    public string Name { get; set; } = "";
    /// <summary>
    /// A comma-separated list. It is compared with the original columns joined by ", ", so "a,b"
    /// counts as changed from "a, b" and the index is dropped and recreated.
    /// </summary>
    public string Columns { get; set; } = "";
    public bool Unique { get; set; }
}

public sealed class DesignForeignKey
{
    public ForeignKeyInfo? Original { get; init; }
    public string Name { get; set; } = "";
    public string Column { get; set; } = "";
    public string Schema { get; set; } = "";
    public string Table { get; set; } = "";
    public string RefColumn { get; set; } = "id";
}

public static class TableDesign
{
    public static string Sql(
        SqlDialect d,
        TableRef target,
        TableRef? original,
        IReadOnlyList<DesignColumn> columns,
        IReadOnlyList<ColumnInfo> originalColumns,
        IReadOnlyList<DesignIndex> indexes,
        IReadOnlyList<IndexInfo> originalIndexes,
        IReadOnlyList<DesignForeignKey> keys,
        IReadOnlyList<ForeignKeyInfo> originalKeys)
    {
        if (string.IsNullOrWhiteSpace(target.Name))
            throw new ArgumentException("Enter a table name.");
        // Rejects an empty column list or any column with a blank name or type.
        if (columns.Count == 0 || columns.Any(c => string.IsNullOrWhiteSpace(c.Name) || string.IsNullOrWhiteSpace(c.Type)))
            throw new ArgumentException("Every column needs a name and type.");
        // Names are compared ignoring case here. The foreign-key and index lookups below match
        // column names exactly.
        if (columns.Select(c => c.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != columns.Count)
            throw new ArgumentException("Column names must be unique.");
        // Each type and default is wrapped as "SELECT type default" and split into statements.
        // More than one, for example from a semicolon that starts a second statement, rejects the
        // whole design.
        foreach (var c in columns)
            if (SqlText.Statements("SELECT " + c.Type + " " + c.Default).Count > 1)
                throw new ArgumentException("Types and defaults must be single SQL expressions.");

        var statements = new List<string>();
        // Builds "quoted-name TYPE [NOT NULL] [DEFAULT x]". Type and default are inserted as
        // written, e.g. id, INTEGER, not nullable, default 0 gives quoted id INTEGER NOT NULL
        // DEFAULT 0.
        string ColSql(DesignColumn c)
            => $"{Dialect.QuoteIdentifier(d, c.Name)} {c.Type}{(!c.Nullable ? " NOT NULL" : "")}"
             + (c.Default.Length > 0 ? " DEFAULT " + c.Default : "");
        string FkSql(DesignForeignKey f)
        {
            if (!columns.Any(c => c.Name == f.Column) || f.Table.Length == 0 || f.RefColumn.Length == 0)
                throw new ArgumentException("Foreign keys need an existing local column, target table and target column.");

            // SQLite references are never schema-qualified, and an empty schema leaves the
            // reference bare in every dialect.
            TableRef reference = new(d == SqlDialect.Sqlite || f.Schema.Length == 0 ? null : f.Schema, f.Table, false);
            // An unnamed key gets table_column_fkey, e.g. orders with customer_id becomes
            // orders_customer_id_fkey.
            return $"CONSTRAINT {Dialect.QuoteIdentifier(d, f.Name.Length == 0 ? target.Name + "_" + f.Column + "_fkey" : f.Name)} FOREIGN KEY ({Dialect.QuoteIdentifier(d, f.Column)}) REFERENCES {Dialect.Qualified(d, reference)} ({Dialect.QuoteIdentifier(d, f.RefColumn)})";
        }
        string IndexSql(DesignIndex i)
        {
            // Trims parts and drops empty ones, so "a, ,b" yields a and b.
            var cols = i.Columns.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            if (cols.Count == 0 || cols.Any(n => !columns.Any(c => c.Name == n)))
                throw new ArgumentException("Index columns must name columns in this table.");
            // SQLite puts the schema on the index's name; its table must be named bare.
            var sqlite = d == SqlDialect.Sqlite;
            // An unnamed index gets table_columns_idx, e.g. orders on a,b becomes orders_a_b_idx.
            // Outside SQLite the index name is bare and the table is qualified.
            return $"CREATE {(i.Unique ? "UNIQUE " : "")}INDEX {Dialect.Qualified(d, new TableRef(sqlite ? target.Schema : null, i.Name.Length == 0 ? target.Name + "_" + string.Join("_", cols) + "_idx" : i.Name))} ON {(sqlite ? Dialect.QuoteIdentifier(d, target.Name) : Dialect.Qualified(d, target))} ({string.Join(", ", cols.Select(c => Dialect.QuoteIdentifier(d, c)))})";
        }

        if (original is null)
        {
            var definitions = columns.Select(ColSql).ToList();
            // Primary-key columns, in design order, form one table constraint, so several flagged
            // columns make a composite key.
            var pk = columns.Where(c => c.PrimaryKey).Select(c => Dialect.QuoteIdentifier(d, c.Name)).ToArray();
            if (pk.Length > 0)
                definitions.Add($"PRIMARY KEY ({string.Join(", ", pk)})");
            definitions.AddRange(keys.Select(FkSql));
            statements.Add($"CREATE TABLE {Dialect.Qualified(d, target)} (\n    {string.Join(",\n    ", definitions)}\n)");
            statements.AddRange(indexes.Select(IndexSql));
        }
        else
        {
            // Every statement up to the table rename uses the original table name.
            string oldTable = Dialect.Qualified(d, original.Value);
            // Together these conditions reject a primary-key flag on a new column and a changed
            // flag on an existing one.
            if (columns.Any(c => c.Original is null && c.PrimaryKey) || columns.Any(c => c.Original is not null && c.PrimaryKey != c.Original.PkPosition is > 0))
                throw new NotSupportedException("Changing an existing primary key requires reviewed SQL in a query tab.");
            foreach (var c in columns)
            {
                // New columns are added and skip all comparison with an original.
                if (c.Original is null) { statements.Add($"ALTER TABLE {oldTable} ADD COLUMN {ColSql(c)}"); continue; }
                if (c.Original.Name != c.Name) statements.Add($"ALTER TABLE {oldTable} RENAME COLUMN {Dialect.QuoteIdentifier(d, c.Original.Name)} TO {Dialect.QuoteIdentifier(d, c.Name)}");
                bool changed = c.Original.Type != c.Type || c.Original.Nullable != c.Nullable || (c.Original.DefaultValue ?? "") != c.Default;
                // Throwing here discards the statements built so far, because nothing is executed
                // until the text is returned.
                if (d == SqlDialect.Sqlite && changed)
                    throw new NotSupportedException("SQLite type, default and nullability changes require recreating the table. No SQL has run.");
                // MySQL restates the full definition under the possibly renamed column name.
                if (d == SqlDialect.Mysql && changed) statements.Add($"ALTER TABLE {oldTable} MODIFY COLUMN {ColSql(c)}");
                if (d != SqlDialect.Postgres) continue;
                // Postgres changes each attribute with its own ALTER, using the new name because
                // the rename was added first.
                if (c.Original.Type != c.Type) statements.Add($"ALTER TABLE {oldTable} ALTER COLUMN {Dialect.QuoteIdentifier(d, c.Name)} TYPE {c.Type}");
                if (c.Original.Nullable != c.Nullable) statements.Add($"ALTER TABLE {oldTable} ALTER COLUMN {Dialect.QuoteIdentifier(d, c.Name)} {(c.Nullable ? "DROP" : "SET")} NOT NULL");
                if ((c.Original.DefaultValue ?? "") != c.Default) statements.Add($"ALTER TABLE {oldTable} ALTER COLUMN {Dialect.QuoteIdentifier(d, c.Name)} {(c.Default.Length == 0 ? "DROP DEFAULT" : "SET DEFAULT " + c.Default)}");
            }
            // Originals that no design row references are dropped.
            foreach (var c in originalColumns.Where(c => !columns.Any(x => x.Original == c)))
                statements.Add($"ALTER TABLE {oldTable} DROP COLUMN {Dialect.QuoteIdentifier(d, c.Name)}");
            // An index is dropped unless some design row keeps it with the same name, columns and
            // uniqueness. Primary indexes are never dropped here.
            foreach (var i in originalIndexes.Where(i => !indexes.Any(x => x.Original == i && x.Name == i.Name && x.Columns == string.Join(", ", i.Columns) && x.Unique == i.Unique)))
                if (!i.Primary)
                    statements.Add(d == SqlDialect.Mysql
                        ? $"DROP INDEX {Dialect.QuoteIdentifier(d, i.Name)} ON {oldTable}"
                        : $"DROP INDEX {Dialect.Qualified(d, new TableRef(original.Value.Schema, i.Name, false))}");
            // Renaming after the column and index work lets those statements use the old name.
            // Later statements use tableSql.
            if (original.Value.Name != target.Name)
                statements.Add(d == SqlDialect.Mysql
                    ? $"RENAME TABLE {oldTable} TO {Dialect.Qualified(d, target)}"
                    : $"ALTER TABLE {oldTable} RENAME TO {Dialect.QuoteIdentifier(d, target.Name)}");
            string tableSql = Dialect.Qualified(d, target);
            // Edited indexes were dropped above, so their new definition is created here alongside
            // brand-new ones.
            foreach (var i in indexes.Where(i => i.Original is null || i.Name != i.Original.Name || i.Columns != string.Join(", ", i.Original.Columns) || i.Unique != i.Original.Unique))
                statements.Add(IndexSql(i));

            // A key counts as removed unless a design row keeps every field unchanged. A null
            // reference schema is compared as "".
            var removedKeys = originalKeys.Where(k => !keys.Any(f => f.Original == k && f.Name == k.Name && f.Column == k.Column && f.Table == k.RefTable.Name && f.RefColumn == k.RefColumn && f.Schema == (k.RefTable.Schema ?? ""))).ToList();
            // Edited keys appear in both lists, so an edit becomes a drop followed by an add.
            var addedKeys = keys.Where(f => f.Original is null || removedKeys.Contains(f.Original)).ToList();

            // Several original rows sharing one constraint name indicate a multi-column key.
            if (removedKeys.Any(k => originalKeys.Count(other => other.Name == k.Name) > 1))
                throw new NotSupportedException("Changing a composite foreign key requires reviewed SQL in a query tab.");
            if (d == SqlDialect.Sqlite)
            {
                if (removedKeys.Count > 0 || addedKeys.Count > 0)
                    throw new NotSupportedException("Changing SQLite foreign keys requires recreating the table. No SQL has run.");
            }
            // One DROP per constraint name. MySQL uses DROP FOREIGN KEY, others DROP CONSTRAINT.
            foreach (var k in removedKeys.DistinctBy(k => k.Name))
                statements.Add($"ALTER TABLE {tableSql} DROP {(d == SqlDialect.Mysql ? "FOREIGN KEY" : "CONSTRAINT")} {Dialect.QuoteIdentifier(d, k.Name)}");
            foreach (var f in addedKeys)
                statements.Add($"ALTER TABLE {tableSql} ADD " + FkSql(f));
        }

        // Two statements A and B give "A;\nB;". An empty list gives "".
        return string.Join(";\n", statements) + (statements.Count > 0 ? ";" : "");
    }
}
