/*
 * Checks how LocalStore saves and reads connections, their order, history, saved queries and
 * workspaces, and also checks the connection-export importer. WriteExport builds an encrypted
 * export in the layout the importer reads, and ExportJson is its four-entry payload. The import
 * test decrypts the file and checks how each entry maps to a ConnectionConfig and password. It
 * then checks that a saved entry is recognised when the file is previewed a second time.
 */
using System.Security.Cryptography;
using System.Text;
using EasyDB.Core.Model;
using EasyDB.Core.Store;

namespace EasyDB.Tests;

/// <summary>The local store and the connection-file import.</summary>
public class StoreTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("easydb-store-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Store_keeps_connections_history_queries_and_workspaces()
    {
        // The sub folder does not exist yet, so opening the store has to create it.
        using var store = LocalStore.Open(Path.Combine(_dir, "sub", "easydb.sqlite"));
        var a = ConnectionConfig.Create(DatabaseKind.Postgres, "a");
        a.Ssh = new SshConfig { Host = "jump", User = "me", Auth = SshAuth.Key, KeyPath = "~/.ssh/id" };
        var b = ConnectionConfig.Create(DatabaseKind.Sqlite, "b");
        store.Save(a); store.Save(b);
        // Saving a known id updates that connection in place, so the renamed one keeps its first
        // position.
        a.Name = "renamed"; store.Save(a);
        Assert.Equal(["renamed", "b"], store.LoadConnections().Select(c => c.Name));
        Assert.Equal(SshAuth.Key, store.LoadConnections()[0].Ssh!.Auth);
        store.SaveOrder([b.Id, a.Id]);
        Assert.Equal([b.Id, a.Id], store.LoadConnections().Select(c => c.Id));

        store.AddHistory(new HistoryEntry(0, a.Id, "select 1", DateTimeOffset.UtcNow, 3, true, null, 1));
        // AddHistory returns the id that DeleteHistory later takes.
        var second = store.AddHistory(new HistoryEntry(0, b.Id, "select 2", DateTimeOffset.UtcNow, 3, false, "boom", null));
        // History lists newest first; it can also filter by text ("1" matches only "select 1") or
        // by connection.
        Assert.Equal("select 2", store.History()[0].Sql);
        Assert.Equal("select 1", Assert.Single(store.History("1")).Sql);
        Assert.Equal("boom", Assert.Single(store.History(connectionId: b.Id)).Error);
        store.DeleteHistory(second);
        Assert.Single(store.History());

        var q = new SavedQuery { Name = "all", Sql = "select *", ConnectionId = a.Id };
        store.Save(q);
        // Saving with the same Id replaces every field, so the omitted ConnectionId becomes null.
        store.Save(new SavedQuery { Id = q.Id, Name = "All rows", Sql = "select * from t" });
        var saved = Assert.Single(store.SavedQueries());
        Assert.Equal(("All rows", (Guid?)null), (saved.Name, saved.ConnectionId));

        store.SaveWorkspaceJson(["one", "two"], a.Id);
        Assert.Equal(["one", "two"], store.WorkspaceJson(a.Id));
    }

    /// <summary>Writes an export the way the importer reads it: marker, salts, IV, AES-CBC, HMAC.</summary>
    internal static string WriteExport(string dir, string json, string password)
    {
        // The body is two marker bytes, then the 8-byte key salt at offset 2, the 8-byte MAC salt
        // at 10, the 16-byte IV at 18, and the ciphertext from 34. The 32-byte HMAC-SHA256 of the
        // whole body is appended after it.
        var keySalt = RandomNumberGenerator.GetBytes(8);
        var macSalt = RandomNumberGenerator.GetBytes(8);
        var iv = RandomNumberGenerator.GetBytes(16);
        var pw = Encoding.UTF8.GetBytes(password);
        using var aes = Aes.Create();
        // Each key comes from PBKDF2 with SHA-1, 10 000 iterations and 32 bytes, using its own
        // salt. So the cipher key and the MAC key differ.
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(pw, keySalt, 10_000, HashAlgorithmName.SHA1, 32);
        byte[] body = [3, 1, .. keySalt, .. macSalt, .. iv, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(json), iv)];
        var mac = HMACSHA256.HashData(Rfc2898DeriveBytes.Pbkdf2(pw, macSalt, 10_000, HashAlgorithmName.SHA1, 32), body);
        var path = Path.Combine(dir, "export.tableplusconnection");
        File.WriteAllBytes(path, [.. body, .. mac]);
        return path;
    }

    internal const string ExportJson = """
        [{"ConnectionName":"prod pg","Driver":"PostgreSQL","DatabaseHost":"db1","DatabasePort":"6432","DatabaseUser":"app",
          "DatabaseName":"sales","DatabasePassword":"s3cret","Enviroment":"production","GroupName":"work","TLSMode":1},
         {"ConnectionName":"local file","Driver":"SQLite","DatabasePath":"/tmp/x.db","Environment":"local"},
         {"ConnectionName":"docs","Driver":"MongoDB","DatabaseHost":"mongodb+srv://u:pw@cluster.example/docs"},
         {"ConnectionName":"redis","Driver":"Redis"}]
        """;

    [Fact]
    public void Connection_export_is_decrypted_and_mapped_to_candidates()
    {
        var path = WriteExport(_dir, ExportJson, "export-pw");
        var all = TablePlusImport.Load(path, "export-pw");
        // Every entry becomes a candidate, including the Redis one, which is not selected for
        // import.
        Assert.Equal(4, all.Count);
        var pg = all[0];
        // The string port "6432" becomes 6432 and the production environment becomes red.
        // GroupName becomes the folder, and TLSMode 1 becomes Require.
        Assert.Equal((DatabaseKind.Postgres, "db1", 6432, "sales", EnvironmentColor.Red, "work", SslMode.Require, "s3cret", true),
            (pg.Config.Kind, pg.Config.Host, pg.Config.Port, pg.Config.Database, pg.Config.Color, pg.Config.Folder, pg.Config.SslMode, pg.DatabasePassword, pg.Include));
        Assert.Equal((DatabaseKind.Sqlite, "/tmp/x.db", EnvironmentColor.Green), (all[1].Config.Kind, all[1].Config.FilePath, all[1].Config.Color));
        // The srv URL is split: its host part becomes Host, Extra["srv"] is "true", and the
        // password is taken from the URL's user part.
        Assert.Equal((DatabaseKind.Mongo, "cluster.example", "true", "docs", "pw"),
            (all[2].Config.Kind, all[2].Config.Host, all[2].Config.Extra["srv"], all[2].Config.Name, all[2].DatabasePassword));
        Assert.False(all[3].Include);
        // Opening the same file with a wrong password fails with FormatException.
        Assert.Throws<FormatException>(() => TablePlusImport.Load(path, "wrong"));

        // A connection saved from the export matches its entry when the file is previewed again.
        using var store = LocalStore.Open(Path.Combine(_dir, "easydb.sqlite"));
        store.Save(pg.Config);
        // Only the PostgreSQL entry matches the one connection saved from it.
        Assert.Equal([true, false, false, false], TablePlusImport.Load(path, "export-pw").Select(c => c.Matches(store.LoadConnections().Single())));
    }
}
