/*
 * Hosts the modal database tool dialogs for a connected session: CSV import, table designer,
 * entity-relationship diagram, table transfer, engine-native backup and restore, a visual EXPLAIN
 * viewer, result charts and a foreign-key value picker. ShowAsync is the entry point; it checks
 * the session and dispatches by tool name to a private dialog method. Each dialog builds a Form
 * panel inside ToolWindow, wires button handlers that share local state (chosen path,
 * CancellationTokenSource, busy flags) through closures, and then awaits ShowDialog. Handlers
 * disable their buttons and block window closing while async work runs. Data-changing SQL always
 * goes through Apply, which checks the session, asks for confirmation and runs the script
 * atomically.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using EasyDB.App.Controls;
using EasyDB.App.ViewModels;
using EasyDB.Core.Drivers;
using EasyDB.Core.Model;
using EasyDB.Core.Secrets;
using FluentAvalonia.UI.Controls;

namespace EasyDB.App.Views.Dialogs;

public static class DatabaseToolsDialog
{
    /// <summary>
    /// Returns the full path of the first executable found, or null. The names loop is outer, so an
    /// earlier name wins over a later one in every folder: FindDatabaseTool("mariadb", "mysql")
    /// returns a mariadb binary anywhere on the search list before it looks for mysql at all.
    /// Directories are searched in order: PATH entries first, then the added vendor or system
    /// folders.
    /// </summary>
    public static string? FindDatabaseTool(params string[] names)
    {
        // A missing PATH variable becomes an empty string, which splits into a single empty entry
        // rather than an empty list.
        var directories = (Environment.GetEnvironmentVariable("PATH")
                ?? "")
            .Split(Path.PathSeparator).ToList();
        if (OperatingSystem.IsWindows())
        {
            // On Windows, database installers place each release in a versioned subfolder under
            // Program Files, such as PostgreSQL\<version>\bin, so every subfolder's bin directory
            // is appended after PATH.
            var programs = Environment.GetFolderPath
                (Environment.SpecialFolder.ProgramFiles);
            foreach (var name in new[] {"PostgreSQL", "MySQL", "MariaDB"})
            {
                var vendor = Path.Combine(programs, name);
                if (Directory.Exists(vendor))
                    directories.AddRange(Directory
                        .EnumerateDirectories(vendor)
                        .Select(directory
                            => Path.Combine(directory, "bin")));
            }
            // MariaDB can also install into a folder that begins with its name directly under
            // Program Files, so those bin folders are added as well. A missing Program Files
            // folder is skipped instead of letting enumeration throw.
            if (Directory.Exists(programs))
                directories.AddRange(Directory
                    .EnumerateDirectories(programs, "MariaDB*")
                    .Select(directory => Path.Combine(directory, "bin")));
        }
        else
        {
            // Fixed package-manager and system bin folders common on macOS and Linux. They come
            // after PATH, so a tool on PATH takes precedence over one in these folders.
            directories.AddRange(
            [
                "/opt/homebrew/opt/libpq/bin",
                "/opt/homebrew/bin",
                "/usr/local/bin",
                "/usr/bin",
            ]);
        }
        foreach (var name in names)
        foreach (var directory in directories)
        {
            // Windows PATH entries may be wrapped in double quotes, which Path.Combine would keep,
            // so the quotes are stripped first; the .exe suffix is added only on Windows.
            var path = Path.Combine(directory.Trim('"'),
                name + (OperatingSystem.IsWindows() ? ".exe" : ""));
            if (File.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>
    /// Shared by the backup and restore entries; restore selects the direction. SQLite backups use
    /// VACUUM INTO on the live session, SQLite restores open the chosen file as a new connection,
    /// and all other engines run an external command-line tool found by FindDatabaseTool. Output is
    /// always written to a .partial file next to the destination and moved over it only after
    /// success, so a failed or cancelled backup leaves any existing file untouched.
    /// </summary>
    private static async Task Backup(Window owner,
        SessionViewModel session, bool restore)
    {
        var form = Form();
        var window = ToolWindow(owner, (restore ? "Restore " : "Back up ")
            + session.DisplayName, new ScrollViewer { Content = form }, 760, 590);
        var sqlite = session.Dialect == SqlDialect.Sqlite;
        var explanation = Label(sqlite
            ? restore
                ? "Open the SQLite backup as a new connection. The current database remains available."
                : "Creates a consistent SQLite database copy with VACUUM INTO. Choose a new destination file."
            : "Uses the database engine's installed command-line tool and this connection's credentials. Add PostgreSQL, MySQL/MariaDB, or MongoDB database tools to PATH if needed.");
        var choose = new Button
        {
            Content = restore
                ? "Choose backup file…"
                : "Choose destination…",
        };
        var pathLabel = Label("No file chosen.");
        // The restore confirmation only appears for engine-native restores; a SQLite restore adds
        // a connection and changes no existing database, so no confirmation is asked.
        var confirmed = new CheckBox
        {
            Content = "I understand this restore can replace existing database objects",
            IsVisible = restore && !sqlite,
        };
        // Receives the external tool's standard error once it exits; it stays empty for SQLite
        // operations.
        var log = SqlBox(readOnly: true);
        log.MinHeight = 240;
        var status = Label("");
        var run = new Button
        {
            Content = sqlite && restore
                ? "Open backup as connection"
                : restore
                    ? "Restore"
                    : "Back up",
        };
        run.Classes.Add("accent");
        var close = new Button { Content = "Close" };
        // State shared between the handlers below. A non-null cts means an operation is running:
        // the Close button then cancels instead of closing, and the window refuses to close.
        // process is kept here so the finally block can kill a tool that is still running.
        string? path = null;
        Process? process = null;
        CancellationTokenSource? cts = null;

        choose.Click += async (_, _) =>
        {
            try
            {
                // Backups open a save picker and restores an open picker. The suggested name is
                // the selected database (or the literal "database" when none is set) plus the
                // current date and an engine extension, for example "orders-YYYY-MM-DD.dump" for
                // PostgreSQL or ".archive" for MongoDB. A cancelled picker yields null, which
                // resets the label.
                path = await PickPath(window, !restore,
                    ((session.SelectedDatabase ?? session.Config.Database) is
                        { Length: > 0 } database
                        ? database : "database") + "-"
                    + DateTime.Now.ToString("yyyy-MM-dd") + (sqlite
                        ? ".sqlite"
                        : session.Dialect == SqlDialect.Postgres
                            ? ".dump"
                            : session.Dialect == SqlDialect.Mongo
                                ? ".archive"
                                : ".sql"));
                pathLabel.Text = path ?? "No file chosen.";
            }
            catch (Exception e) { status.Text = Error(e); }
        };
        run.Click += async (_, _) =>
        {
            // Validation happens in order before any state changes; each failed check only sets
            // the status text and returns, leaving buttons and cts untouched.
            if (path is null) { status.Text = "Choose a file first."; return; }
            if (restore && !sqlite && confirmed.IsChecked != true)
            { status.Text = "Confirm the restore before proceeding."; return; }
            // A restore is refused while the session is read-only, inside an open transaction or
            // busy with other work. This also applies to a SQLite restore even though it opens a
            // separate connection.
            if (restore && (session.Config.ReadOnly || session.InTransaction
                || session.HasActiveWork))
            {
                status.Text = "Finish current work and use a writable " +
                    "connection before restoring.";
                return;
            }
            string? temporary = null;
            FileStream? file = null;
            // From here until the finally block the dialog is busy: both buttons are disabled and
            // Close becomes Stop, which cancels cts.
            choose.IsEnabled = run.IsEnabled = false;
            cts = new CancellationTokenSource();
            close.Content = "Stop";
            try
            {
                // Backing up onto the file of any connected SQLite session is refused, whatever
                // engine the current session uses. Paths are normalised with GetFullPath and
                // compared without case on Windows and with case elsewhere, so "C:\Data\A.db" and
                // "c:\data\a.db" count as the same file on Windows.
                if (!restore && session.App.Sessions.Any(s =>
                        s.IsConnected && s.Dialect == SqlDialect.Sqlite
                        && Path.GetFullPath(s.Config.FilePath)
                            .Equals(Path.GetFullPath(path), OperatingSystem
                                .IsWindows()
                                ? StringComparison.OrdinalIgnoreCase
                                : StringComparison.Ordinal)))
                    throw new InvalidOperationException(
                        "Choose a backup destination that is not an open SQLite database.");
                if (sqlite && restore)
                {
                    // The restored file becomes a new SQLite connection named after it, for
                    // example "shop.sqlite" becomes "shop (restored)"; the current session is not
                    // touched.
                    var config = ConnectionConfig.Create(DatabaseKind.Sqlite,
                        $"{Path.GetFileNameWithoutExtension(path)} (restored)");
                    config.FilePath = path;
                    // The probe is a read-only clone, so the integrity check cannot change the
                    // chosen file before it is accepted.
                    var probe = config.Clone();
                    probe.ReadOnly = true;
                    var connection = await SqliteDbConnection
                        .OpenAsync(probe, cts.Token);
                    Exception? probeFailure = null;
                    try
                    {
                        // quick_check returns a single row whose first value is the text "ok" when
                        // the file passes. An error result, no rows, or any other value (such as a
                        // list of problems) rejects the file.
                        var result = (await connection.ExecuteAsync(
                                "PRAGMA quick_check",
                                ct: cts.Token)).FirstOrDefault();
                        if (result?.Error is { } quickCheckFailure)
                            throw new DatabaseException(quickCheckFailure);
                        if (result?.Rows.FirstOrDefault()?.Values
                                .FirstOrDefault() is not "ok")
                            throw new InvalidDataException(
                                "SQLite quick_check did not pass; the connection was not added.");
                    }
                    catch (Exception e) { probeFailure = e; }
                    if (connection is not null)
                        await connection.DisposeAsync();
                    // ExceptionDispatchInfo rethrows the stored exception with its original stack
                    // trace, so the catch below reports the real failure instead of a wrapper.
                    if (probeFailure is not null)
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo
                            .Capture(probeFailure).Throw();
                    // Only a file that passed the probe is saved to the connection store, added as
                    // a session, selected and connected. A failure to connect is shown from the
                    // new session's Failure text rather than thrown.
                    session.App.Store.Save(config);
                    var added = new SessionViewModel(config, session.App);
                    session.App.Sessions.Add(added);
                    session.App.SelectedSession = added;
                    await added.ConnectAsync();
                    status.Text = added.IsConnected
                        ? "Opened the restored database."
                        : added.Failure;
                }
                else if (sqlite)
                {
                    // A SQLite backup runs on the live session, so an open transaction is refused
                    // here as well.
                    if (session.InTransaction)
                        throw new InvalidOperationException(
                            "Finish the current transaction before backing up SQLite.");
                    // The temporary name appends a 32-character hex GUID and ".partial" to the
                    // destination, for example "backup.sqlite.<guid>.partial". It sits in the same
                    // folder as the destination, and VACUUM INTO writes a fresh file there that is
                    // then moved over it.
                    temporary = path + "." + Guid.NewGuid().ToString("N") +
                        ".partial";
                    // The target file name is embedded in SQL, so it is quoted as a string literal
                    // for the dialect rather than concatenated raw.
                    var backup = await session.RunAsync(
                        "VACUUM INTO " + Dialect.QuoteLiteral(
                            session.Dialect, temporary),
                        ct: cts.Token);
                    if (backup.FirstOrDefault()?.Error is { } backupFailure)
                        throw new DatabaseException(backupFailure);
                    // Checking for cancellation before the move means a Stop pressed during VACUUM
                    // INTO keeps the old destination; the finally block then deletes the partial
                    // file.
                    cts.Token.ThrowIfCancellationRequested();
                    File.Move(temporary, path, overwrite: true);
                    // Clearing temporary after the move stops the finally block from deleting what
                    // is now the real backup.
                    temporary = null;
                    status.Text = "Backup saved.";
                }
                else
                {
                    bool pg = session.Dialect == SqlDialect.Postgres;
                    bool mongo = session.Dialect == SqlDialect.Mongo;
                    // For PostgreSQL restores the extension selects the tool: a .sql file is a
                    // plain script run by psql, and anything else is treated as an archive for
                    // pg_restore.
                    bool sqlScript = restore && Path.GetExtension(path)
                        .Equals(".sql", StringComparison.OrdinalIgnoreCase);
                    // Tool choice by engine and direction: PostgreSQL uses psql or pg_restore and
                    // pg_dump, MongoDB uses mongorestore and mongodump, and MySQL-family
                    // connections try the mariadb names before the mysql names, so a MariaDB
                    // client is used when both are installed.
                    var tool = pg
                        ? FindDatabaseTool(restore
                            ? sqlScript ? "psql" : "pg_restore"
                            : "pg_dump")
                        : mongo
                            ? FindDatabaseTool(restore
                                ? "mongorestore" : "mongodump")
                            : restore
                                ? FindDatabaseTool("mariadb", "mysql")
                                : FindDatabaseTool("mariadb-dump", "mysqldump");
                    if (tool is null)
                        throw new FileNotFoundException(
                            "The database command-line tool is not installed. " +
                                "Install the engine's tools and add their bin folder to PATH.");
                    var config = session.Config;
                    var database = session.SelectedDatabase ?? config.Database;
                    // Standard input is redirected only for a MySQL-family restore, which streams
                    // the script file into the client; every other tool reads its input from a
                    // file argument.
                    var info = new ProcessStartInfo(tool)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        RedirectStandardInput = !pg && !mongo && restore,
                    };
                    // The stored password, or an empty string when none is saved, is handed to
                    // each tool through an environment variable or a private config file, never as
                    // a command-line argument.
                    var password = session.App.Secrets
                        .Get(SecretAccount.DbPassword(session.Id)) ?? "";
                    // ArgumentList passes each string as one separate argument and quotes it for
                    // the platform, so paths and names containing spaces need no manual quoting.
                    void Arg(params string[] args)
                    {
                        foreach (var arg in args) info.ArgumentList.Add(arg);
                    }
                    if (pg)
                    {
                        // The tools read the password and TLS settings from the PG environment
                        // variables. Any SslMode other than Disable, Prefer or Require maps to
                        // verify-full.
                        info.Environment["PGPASSWORD"] = password;
                        info.Environment["PGSSLMODE"] = config.SslMode switch
                        {
                            SslMode.Disable => "disable",
                            SslMode.Prefer => "prefer",
                            SslMode.Require => "require",
                            _ => "verify-full"
                        };
                        if (config.SslRootCert.Length > 0)
                            info.Environment["PGSSLROOTCERT"] = config.SslRootCert;
                        // Host and port come from ToolHost and ToolPort rather than the stored
                        // configuration, and the database is the one selected in the session when
                        // there is one.
                        Arg("-h", session.ToolHost, "-p",
                            session.ToolPort.ToString(), "-U", config.User,
                            "-d", database);
                        // The restore arguments are built in pairs. For a .sql script psql gets
                        // "-v ON_ERROR_STOP=1 --single-transaction -f <path>"; otherwise
                        // pg_restore gets "--no-owner --exit-on-error --single-transaction --clean
                        // --if-exists <path>". Either way a failing statement stops the run inside
                        // one transaction.
                        if (restore && !sqlScript) Arg("--no-owner");
                        if (restore)
                            Arg(sqlScript ? "-v" : "--exit-on-error",
                                sqlScript
                                    ? "ON_ERROR_STOP=1"
                                    : "--single-transaction",
                                sqlScript
                                    ? "--single-transaction" : "--clean",
                                sqlScript ? "-f" : "--if-exists", path);
                        else
                        {
                            // pg_dump writes the custom-format archive straight to the temporary
                            // file, which is moved over the destination only after the tool exits
                            // with code zero.
                            temporary = path + "." + Guid.NewGuid()
                                    .ToString("N") + ".partial";
                            Arg("--format=custom", "--file=" + temporary);
                        }
                    }
                    else if (mongo)
                    {
                        // The connection settings are cloned so the URI can be adjusted for the
                        // tools without changing the session's own configuration.
                        var uriConfig = config.Clone();
                        uriConfig.Database = database;
                        // The command-line tools take the CA file as a URI option.
                        if (uriConfig.SslRootCert.Length > 0)
                        {
                            uriConfig.Extra["tlsCAFile"] =
                                uriConfig.SslRootCert;
                            uriConfig.SslRootCert = "";
                        }
                        // SRV URIs cannot share a custom-port SSH local
                        // endpoint. Use a direct URI only for the SSH proxy.
                        if (config.Ssh is not null)
                        {
                            uriConfig.Host = session.ToolHost;
                            uriConfig.Port = session.ToolPort;
                            uriConfig.Extra.Remove("srv");
                        }
                        // Passing credential material on the command line
                        // would be visible in process listings.
                        var configPath = Path.Combine(
                            Path.GetTempPath(),
                            "easydb-mongo-" + Guid.NewGuid().ToString("N") + ".yml");
                        file = new FileStream(configPath,
                            FileMode.CreateNew, FileAccess.ReadWrite,
                            FileShare.Read | FileShare.Delete, 4096,
                            FileOptions.DeleteOnClose);
                        // On Unix the config file is limited to owner read and write before the
                        // credential is written into it.
                        if (!OperatingSystem.IsWindows())
                            File.SetUnixFileMode(configPath,
                                UnixFileMode.UserRead | UnixFileMode.UserWrite);
                        // The rendered connection string is written as a JSON string, which YAML
                        // also reads as a quoted scalar, so characters such as ':' or '#' in the
                        // URI or password do not break the file.
                        var uri = Dialect.JsonString(
                            ConnectionString.Render(uriConfig, password));
                        var serializedConfiguration = Encoding.UTF8
                            .GetBytes($"uri: {uri}\n");
                        await file.WriteAsync(serializedConfiguration, cts.Token);
                        // Flushing before the tool starts makes sure the whole uri line is on disk
                        // when the tool reads the file.
                        await file.FlushAsync(cts.Token);
                        // A restore reads the chosen archive in place, while a dump writes to a
                        // temporary archive that replaces the destination only on success. Both
                        // directions use gzip-compressed archives, and a restore also drops
                        // existing collections first.
                        temporary = restore ? null :
                            path + "." + Guid.NewGuid().ToString("N") + ".partial";
                        Arg("--config=" + configPath,
                            "--archive=" + (temporary ?? path), "--gzip");
                        if (restore) Arg("--drop");
                    }
                    else
                    {
                        // The MySQL-family clients read the password from MYSQL_PWD; only host,
                        // port and user go on the command line.
                        info.Environment["MYSQL_PWD"] = password;
                        Arg("-h", session.ToolHost, "-P",
                            session.ToolPort.ToString(), "-u", config.User);
                        // The flag style depends on which client FindDatabaseTool returned, judged
                        // by whether its file name starts with "mariadb", for example
                        // mariadb-dump.exe or mariadb.
                        bool mariaDb = Path.GetFileName(tool)
                            .StartsWith("mariadb",
                                StringComparison.OrdinalIgnoreCase);
                        // MariaDB with SslMode.Prefer adds no SSL flag at all.
                        if (mariaDb)
                        {
                            // MariaDB uses older spellings.
                            if (config.SslMode == SslMode.Disable)
                                Arg("--skip-ssl");
                            else if (config.SslMode is SslMode.Require
                                or SslMode.VerifyFull)
                            {
                                Arg("--ssl");
                                if (config.SslMode == SslMode.VerifyFull)
                                    Arg("--ssl-verify-server-cert");
                            }
                        }
                        else Arg("--ssl-mode=" + config.SslMode switch
                        {
                            SslMode.Disable => "DISABLED",
                            SslMode.Prefer => "PREFERRED",
                            SslMode.Require => "REQUIRED",
                            _ => "VERIFY_IDENTITY"
                        });
                        if (config.SslRootCert.Length > 0)
                            Arg("--ssl-ca=" + config.SslRootCert);
                        // A dump is taken in one consistent transaction and includes stored
                        // routines and triggers. Its SQL arrives on standard output and is copied
                        // into the temporary file by RunTool.
                        if (!restore)
                        {
                            Arg("--single-transaction", "--routines", "--triggers");
                            temporary = path + "." + Guid.NewGuid().ToString("N") +
                                ".partial";
                        }
                        // The database name is the last positional argument, after all options,
                        // for both the dump and the client.
                        Arg(database);
                    }
                    // A final confirmation names the file, target database and tool. Declining
                    // returns here; the finally block still disposes the MongoDB config file and
                    // re-enables the dialog.
                    if (restore && !await ConfirmSqlDialog.ShowAsync(
                            window, "Restore database",
                            "Engine-native restore may replace objects. MySQL restores can leave partial changes on failure.",
                            $"Restore {Path.GetFileName(path)} into {database} using {Path.GetFileName(tool)}", true))
                        return;
                    // Runs the configured tool to completion. Cancelling cts kills the tool's
                    // whole process tree through the registration. Standard error and standard
                    // output are read concurrently while the tool runs, because a tool that fills
                    // one unread pipe buffer would block and never exit. A MySQL dump streams its
                    // output into the temporary file; other tools' output is read and discarded. A
                    // non-zero exit code throws, after standard error has been shown in the log.
                    async Task RunTool()
                    {
                        process = new Process { StartInfo = info };
                        process.Start();
                        using var cancellation = cts.Token.Register(() =>
                        {
                            try
                            {
                                // The process may have exited between cancellation and this check;
                                // InvalidOperationException from a process no longer associated or
                                // already exited is ignored.
                                if (!process.HasExited)
                                    process.Kill(entireProcessTree: true);
                            }
                            catch (InvalidOperationException) { }
                        });
                        var errorTask = process.StandardError.ReadToEndAsync(
                            cts.Token);
                        var outputTask = !pg && !mongo && !restore
                            ? CopyOutput(process.StandardOutput.BaseStream,
                                File.Create(temporary!), cts.Token)
                            : process.StandardOutput.ReadToEndAsync(cts.Token);
                        // The MySQL restore streams the chosen file into the client's standard
                        // input. Closing stdin afterwards signals end of input, without which the
                        // client would wait for more SQL and never exit.
                        if (!pg && !mongo && restore)
                        {
                            await using var input = File.OpenRead(path);
                            await input.CopyToAsync(process.StandardInput
                                .BaseStream, cts.Token);
                            process.StandardInput.Close();
                        }
                        // The exit wait comes first, then the output task is awaited so the dump
                        // file is fully written and closed before the move below.
                        await process.WaitForExitAsync(cts.Token);
                        await outputTask;
                        log.Text = await errorTask;
                        if (process.ExitCode != 0)
                            throw new InvalidOperationException(
                                $"Restore / backup tool exited with code " +
                                    $"{process.ExitCode}. " + (restore
                                    ? "Review the engine output before continuing."
                                    : "The existing destination was preserved."));
                    }
                    // A restore runs through the session's ExecuteExclusiveAsync while a backup
                    // runs the tool directly.
                    if (restore)
                        await session.ExecuteExclusiveAsync(RunTool, cts.Token);
                    else
                        await RunTool();
                    // As with SQLite, a cancellation that arrives after the tool finished still
                    // keeps the old destination, because the move is skipped and the finally block
                    // deletes the partial file.
                    cts.Token.ThrowIfCancellationRequested();
                    if (temporary is not null)
                    {
                        File.Move(temporary, path, overwrite: true);
                        temporary = null;
                    }
                    status.Text = restore ? "Restore completed."
                        : "Backup saved.";
                }
            }
            catch (OperationCanceledException)
            {
                status.Text = restore
                    ? "Restore stopped. Check the database for partial changes."
                    : "Backup cancelled. The destination was preserved.";
            }
            catch (Exception e) { status.Text = Error(e); }
            finally
            {
                // Cleanup runs after success, failure, cancellation or a declined confirmation. A
                // tool that is still running is killed, the MongoDB config stream is disposed
                // (deleting its file), a leftover partial file is removed, and cts is cleared so
                // Close closes again.
                if (process is not null)
                {
                    try
                    {
                        if (!process.HasExited)
                            process.Kill(entireProcessTree: true);
                    }
                    catch (InvalidOperationException) { }
                    process.Dispose();
                    process = null;
                }
                if (file is not null)
                    await file.DisposeAsync();
                if (temporary is not null && File.Exists(temporary))
                    File.Delete(temporary);
                cts?.Dispose();
                cts = null;
                choose.IsEnabled = run.IsEnabled = true;
                close.Content = "Close";
            }
        };
        // While an operation runs, Close acts as Stop and only requests cancellation; the window
        // stays open until the user clicks again once the operation has ended.
        close.Click += (_, _) =>
        {
            if (cts is null) window.Close();
            else cts.Cancel();
        };
        // Closing the window while busy is refused and turned into a cancellation request, so the
        // finally block can still kill the tool and remove temporary files.
        window.Closing += (_, e) =>
        {
            if (cts is not null)
            {
                e.Cancel = true;
                cts.Cancel();
            }
        };
        form.Children.Add(explanation);
        form.Children.Add(choose);
        form.Children.Add(pathLabel);
        form.Children.Add(confirmed);
        form.Children.Add(log);
        form.Children.Add(status);
        form.Children.Add(Row(run, close));
        await window.ShowDialog(owner);
    }

    /// <summary>
    /// The destination is disposed even if copying fails or is cancelled, so the temporary dump
    /// file is closed before the caller moves or deletes it.
    /// </summary>
    private static async Task CopyOutput(Stream source, Stream destination,
        CancellationToken ct)
    {
        await using (destination) await source.CopyToAsync(destination, ct);
    }

    /// <summary>
    /// Entry point for every tool. It requires a connected session, and on MongoDB sessions it only
    /// allows the chart, backup and restore tools. The switch compares the tool name in lower case;
    /// transfer also needs a table, and an unknown name throws ArgumentException.
    /// </summary>
    public static async Task ShowAsync(Window owner, SessionViewModel session,
        string tool, TableRef? table = null)
    {
        if (!session.IsConnected)
        {
            await Message(owner, "Connect to a database first.");
            return;
        }
        if (session.Dialect == SqlDialect.Mongo && tool is not "chart"
            and not "backup" and not "restore")
        {
            await Message(owner, "This tool requires a SQL connection.");
            return;
        }
        switch (tool.ToLowerInvariant())
        {
            case "import":
                await Import(owner, session, table); break;
            case "designer":
                await Designer(owner, session, table); break;
            case "er":
                await Er(owner, session); break;
            case "transfer":
                if (table is { } transferable) await Transfer(owner, session, transferable);
                else await Message(owner, "Select a table to transfer.");
                break;
            case "backup":
                await Backup(owner, session, false);
                break;
            case "restore":
                await Backup(owner, session, true);
                break;
            case "explain":
                await Explain(owner, session);
                break;
            case "chart":
                await Chart(owner, session);
                break;
            default:
                throw new ArgumentException("Unknown database tool: " + tool);
        }
    }

    /// <summary>
    /// Creates the dialog window, shrinking the requested size to fit the owner's screen.
    /// WorkingArea is in physical pixels, so it is divided by the screen scaling to get
    /// device-independent units, then 32 is reserved horizontally and 48 for a taskbar. For
    /// example, a 1366×768 working area at scaling 1 gives a maximum of 1334×720, so a requested
    /// 1080×740 window opens at 1080×720. With no screen the requested size is kept as is, and the
    /// minimum size never exceeds the maximum.
    /// </summary>
    internal static Window ToolWindow(Window owner, string title,
        Control content, double width = 840, double height = 640)
    {
        const double typicalTaskbar = 48;
        var screen = owner.Screens.ScreenFromWindow(owner);
        var scale = screen?.Scaling ?? owner.RenderScaling;
        const double widthFloor = 320;
        var maximumWidth = Math.Max(widthFloor,
            (screen?.WorkingArea.Width / scale ?? width + 32) - 32);
        var maximumHeight = Math.Max(300,
            (screen?.WorkingArea.Height / scale ?? height + typicalTaskbar)
            - typicalTaskbar);
        return new Window
        {
            Title = title,
            Width = Math.Min(width, maximumWidth),
            Height = Math.Min(height, maximumHeight),
            MinWidth = Math.Min(540, maximumWidth),
            MinHeight = Math.Min(400, maximumHeight),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            // A diagram can be larger than the working area. The
            // dialog then keeps controls and diagram scrolling available.
            Content = content is ScrollViewer ? content
                : new ScrollViewer { Content = content },
            ShowInTaskbar = false,
        };
    }

    internal static StackPanel Form() => new()
    {
        Spacing = 12,
        Margin = new Thickness(20),
    };

    /// <summary>
    /// Adds 8 to the right and bottom margin of each control before placing it in the row. The
    /// margin is changed on the control itself, so adding the same control to Row twice adds 16.
    /// </summary>
    internal static WrapPanel Row(params Control[] controls)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var control in controls)
        {
            control.Margin = new Thickness(control.Margin.Left,
                control.Margin.Top, control.Margin.Right + 8,
                control.Margin.Bottom + 8);
            row.Children.Add(control);
        }
        return row;
    }

    /// <summary>
    /// Multi-line, non-wrapping text box with a monospace font list that falls back to the generic
    /// monospace family when the named fonts are missing. Its height grows from 120 up to 260
    /// before it scrolls.
    /// </summary>
    internal static TextBox SqlBox(string text = "", bool readOnly = true) => new()
    {
        Text = text,
        IsReadOnly = readOnly,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.NoWrap,
        FontFamily = new FontFamily("Cascadia Code,Consolas,Menlo,monospace"),
        MinHeight = 120,
        MaxHeight = 260,
    };

    internal static TextBlock Label(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
    };

    internal static Control Field(string label, Control input)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(Label(label));
        panel.Children.Add(input);
        return panel;
    }

    internal static async Task Message(Window owner, string message)
    {
        await new FAContentDialog
        {
            Title = "Database tools",
            Content = Label(message),
            CloseButtonText = "Close",
        }.ShowAsync(owner);
    }

    /// <summary>
    /// Database errors show their Explanation text; any other exception shows its Message. Every
    /// dialog's catch blocks use this for status text.
    /// </summary>
    internal static string Error(Exception e) =>
        e is DatabaseException database
            ? database.Error.Explanation : e.Message;

    /// <summary>
    /// Loads the table's foreign keys with dialect-specific SQL. No result set gives an empty list
    /// and an error result throws DatabaseException. For SQLite, a key declared without a
    /// referenced column points at the referenced table's primary key, so the target is resolved to
    /// the column with primary-key position 1, or left empty when that table has none. This issues
    /// one extra column query for each such key.
    /// </summary>
    internal static async Task<IReadOnlyList<ForeignKeyInfo>> ForeignKeys(
        SessionViewModel session, TableRef table)
    {
        var result = (await session.RunAsync(
            DatabaseTools.ForeignKeysSql(session.Dialect, table))).FirstOrDefault();
        if (result is null) return [];
        if (result.Error is { } error) throw new DatabaseException(error);
        var keys = DatabaseTools.ParseForeignKeys(session.Dialect, table, result);
        if (session.Dialect == SqlDialect.Sqlite)
        {
            var resolved = new List<ForeignKeyInfo>();
            foreach (var fk in keys)
            {
                var target = fk.RefColumn;
                if (target.Length == 0)
                    target = (await session.Connection.ColumnsAsync(fk.RefTable))
                        .FirstOrDefault(c => c.PkPosition == 1)?.Name ?? "";
                resolved.Add(fk with { RefColumn = target });
            }
            return resolved;
        }
        return keys;
    }

    /// <summary>
    /// Every non-view table across all loaded schemas, in schema order. Import uses the list
    /// positions as indexes into its table combo box.
    /// </summary>
    internal static IEnumerable<TableRef> Tables(SessionViewModel s) =>
        s.Schemas.SelectMany(x => x.Tables).Where(x => !x.Ref.IsView).Select(x => x.Ref);

    /// <summary>
    /// Returns a local file system path, or null when the picker is cancelled or the chosen item
    /// has no local path. The name is only a suggestion for the save dialog.
    /// </summary>
    internal static async Task<string?> PickPath(Window owner, bool save, string name)
    {
        if (save)
        {
            var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                SuggestedFileName = name,
            });
            return file?.TryGetLocalPath();
        }
        var selected = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
        });
        return selected.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>
    /// Runs data-changing SQL after the user reviews it. The session must be writable and in
    /// auto-commit mode, and blank SQL throws. The result is false only when the confirmation is
    /// declined; execution failures propagate to the caller.
    /// </summary>
    internal static async Task<bool> Apply(Window owner, SessionViewModel session,
        string title, string sql, string? message = null, CancellationToken ct = default)
    {
        if (session.Config.ReadOnly || session.InTransaction)
            throw new InvalidOperationException("Use a writable connection in auto-commit mode; finish the current transaction first.");
        if (string.IsNullOrWhiteSpace(sql)) throw new ArgumentException("There are no changes to apply.");
        if (!await ConfirmSqlDialog.ShowAsync(owner, title,
                message ?? "Review the SQL before applying. This operation has no saved row undo.",
                sql, true))
            return false;
        if (session.Dialect == SqlDialect.Mysql)
        {
            // For MySQL the script is split at the first statement whose first real token is
            // INSERT, UPDATE, DELETE or REPLACE. For "CREATE TABLE t (...); INSERT ...; INSERT
            // ..." that index is 1, so the CREATE runs as one atomic batch and both INSERTs as a
            // second. An index of 0 (data first) or -1 (no data statement) falls through to a
            // single batch.
            var statements = SqlText.Statements(sql);
            var firstWrite = statements.ToList().FindIndex(s =>
                SqlText.Tokens(s.Sql).FirstOrDefault(t => t.Kind
                    is not SqlText.Kind.Whitespace and not SqlText.Kind.Comment)
                    .Text?.ToUpperInvariant() is "INSERT" or "UPDATE"
                    or "DELETE" or "REPLACE");
            if (firstWrite > 0)
            {
                // MySQL DDL commits implicitly. Run the statements before the
                // first write as one batch, then the writes and what follows.
                await session.ExecuteAtomicAsync(string.Join(";\n",
                    statements.Take(firstWrite).Select(s => s.Sql)), true, ct);
                await session.ExecuteAtomicAsync(string.Join(";\n",
                    statements.Skip(firstWrite).Select(s => s.Sql)), true, ct);
                return true;
            }
        }
        // Every non-MySQL script, and MySQL scripts that need no split, run as one atomic batch.
        await session.ExecuteAtomicAsync(sql, true, ct);
        return true;
    }

    /// <summary>
    /// The CSV import dialog. The user picks a file, which is parsed into rows; MapColumns builds
    /// one ImportMapping per source column; Sql turns the mappings into an optional CREATE TABLE
    /// plus INSERT statements; Apply runs them. The mode combo uses index 0 for a new table and 1
    /// for an existing one, starting on the existing table when one was passed in.
    /// </summary>
    private static async Task Import(Window owner, SessionViewModel session, TableRef? table)
    {
        var form = Form();
        var window = ToolWindow(owner, "Import CSV", new ScrollViewer { Content = form });
        var choose = new Button { Content = "Choose CSV or TSV…" };
        var fileLabel = Label("Choose UTF-8 CSV or TSV data.");
        var header = new CheckBox { Content = "First row is a header", IsChecked = true };
        var addId = new CheckBox { Content = "Add id primary key", IsVisible = table is null };
        var emptyAsNull = new CheckBox { Content = "Empty values become NULL", IsChecked = true };
        var fileOptions = Row(header, emptyAsNull, addId);
        fileOptions.IsVisible = false;
        var mode = new ComboBox
        {
            ItemsSource = new[] { "New table", "Existing table" },
            SelectedIndex = table is null ? 0 : 1,
            MinWidth = 180,
        };
        var tables = Tables(session).ToList();
        // The selected index is the passed table's position in the tables list, or -1 when no
        // table was given or it is not among the loaded tables.
        var targets = new ComboBox { ItemsSource = tables.Select(t => t.DisplayName).ToList(),
            SelectedIndex = table is null ? -1 : tables.IndexOf(table.Value),
            MinWidth = 220 };
        var targetField = Field("Existing table", targets);
        targetField.IsVisible = table is not null;
        var name = new TextBox { PlaceholderText = "New table name" };
        var schema = new ComboBox
        {
            ItemsSource = session.Schemas.Select(s => s.Name).ToList(),
            SelectedIndex = 0,
            MinWidth = 140,
            IsVisible = session.Dialect != SqlDialect.Sqlite,
        };
        var newTarget = Row(schema, name);
        newTarget.IsVisible = false;
        var mappings = new ObservableCollection<ImportMapping>();
        var grid = new DataGrid
        {
            ItemsSource = mappings,
            AutoGenerateColumns = false,
            Height = 200,
            CanUserResizeColumns = true,
        };
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "CSV column",
            Binding = new Avalonia.Data.Binding(nameof(ImportMapping.Header)),
            IsReadOnly = true,
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Sample",
            Binding = new Avalonia.Data.Binding(nameof(ImportMapping.Sample)),
            IsReadOnly = true,
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Target column (blank skips)",
            Binding = new Avalonia.Data.Binding(nameof(ImportMapping.Target)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "New table type",
            Binding = new Avalonia.Data.Binding(nameof(ImportMapping.Type)),
        });
        var hint = Label("Map each source field to a distinct column. Clear its target to skip it.");
        grid.IsVisible = hint.IsVisible = false;
        var preview = SqlBox();
        preview.IsVisible = false;
        var status = Label("");
        var review = new Button { Content = "Review SQL" };
        var run = new Button { Content = "Import…" };
        run.Classes.Add("accent");
        var close = new Button { Content = "Close" };
        review.IsEnabled = run.IsEnabled = false;
        string? path = null;
        // Raw parsed rows, including the header row when there is one. targetColumns holds the
        // existing table's columns, empty while no existing table is selected.
        var rows = new List<string[]>();
        IReadOnlyList<ColumnInfo> targetColumns = [];
        bool importing = false;
        // Data rows exclude the first row only while the header box is checked, so toggling the
        // box changes both the headings and the row count.
        List<string[]> DataRows() => header.IsChecked == true
            ? rows.Skip(1).ToList() : rows.ToList();
        // Rebuilds all mappings from the first row. Without a header the headings are column_1,
        // column_2 and so on. For a new table a blank heading also becomes column_N; for an
        // existing table the target is the column whose name matches the heading ignoring case, or
        // blank to skip. The sample is taken from the first data row, and the type is inferred
        // from every value in that column.
        void MapColumns()
        {
            mappings.Clear();
            if (rows.Count == 0) return;
            var data = DataRows();
            var headings = header.IsChecked == true ? rows[0]
                : rows[0].Select((_, i) => "column_" + (i + 1)).ToArray();
            for (var index = 0; index < headings.Length; index++)
            {
                var heading = headings[index];
                var matching = targetColumns.FirstOrDefault(c =>
                    c.Name.Equals(heading, StringComparison.OrdinalIgnoreCase));
                // The loop index is copied because the Select lambda passed to InferType may run
                // after the loop moves on, and a for-loop variable is shared by all iterations.
                var column = index;
                mappings.Add(new ImportMapping
                {
                    Source = index,
                    Header = heading,
                    Sample = data.FirstOrDefault()?.ElementAtOrDefault(index) ?? "",
                    Target = mode.SelectedIndex == 0
                        ? heading.Length == 0 ? "column_" + (index + 1)
                            : heading
                        : matching?.Name ?? "",
                    Type = DatabaseTools.InferType(session.Dialect,
                        data.Select(r => r.ElementAtOrDefault(column) ?? "")),
                });
            }
        }
        // Commits any open grid edit first so a target typed into a cell is included, then
        // validates. Every data row must have as many fields as the first row, so a short or long
        // line stops the import instead of shifting values between columns.
        string Sql()
        {
            grid.CommitEdit();
            var mapped = mappings.Where(m => m.Target.Length > 0).ToList();
            var data = DataRows();
            if (mapped.Count == 0 || data.Count == 0)
                throw new ArgumentException("Choose a nonempty file and map at least one column.");
            if (data.Any(r => r.Length != rows[0].Length))
                throw new ArgumentException("CSV rows have different column counts. Fix the file before importing.");
            // For a new table the name is trimmed and SQLite gets no schema. For an existing table
            // the selected index maps back into the tables list.
            var target = mode.SelectedIndex == 0
                ? new TableRef(session.Dialect == SqlDialect.Sqlite ? null
                    : schema.SelectedItem as string, name.Text?.Trim() ?? "")
                : targets.SelectedIndex < 0 ? throw new ArgumentException("Choose a target table.")
                    : tables[targets.SelectedIndex];
            // Names are compared case-sensitively here; MapColumns already fills matches with the
            // table's exact spelling, so only hand-edited targets can fail this check.
            if (mode.SelectedIndex == 1 && mapped.Any(m =>
                    !targetColumns.Any(c => c.Name == m.Target)))
                throw new ArgumentException("Every mapped target must exist in the selected table.");
            var columns = mapped.Select(m => new DesignColumn
                {
                    Name = m.Target,
                    Type = m.Type,
                }).ToList();
            if (mode.SelectedIndex == 0 && addId.IsChecked == true)
                columns.Insert(0, new DesignColumn
                {
                    Name = "id",
                    Type = session.Dialect == SqlDialect.Sqlite ? "INTEGER"
                        : session.Dialect == SqlDialect.Mysql ? "BIGINT AUTO_INCREMENT" : "BIGSERIAL",
                    PrimaryKey = true,
                    Nullable = false,
                });
            var createSql = mode.SelectedIndex == 0
                ? TableDesign.Sql(session.Dialect, target, null, columns, [], [], [], [], []) + "\n"
                : "";
            // Each value is looked up by its source index. With the empty-as-NULL option an empty
            // field becomes null. For MySQL columns typed BOOLEAN, "true" and "false" in any case
            // become "1" and "0", so "TRUE" is inserted as 1, while other text such as "yes"
            // passes through unchanged.
            var rowsSql = data.Select(r => mapped.Select(m =>
            {
                var value = r[m.Source];
                if (emptyAsNull.IsChecked == true && value.Length == 0) return null;
                return session.Dialect == SqlDialect.Mysql
                    && m.Type.Equals("BOOLEAN", StringComparison.OrdinalIgnoreCase)
                    ? value.Equals("true", StringComparison.OrdinalIgnoreCase) ? "1"
                    : value.Equals("false", StringComparison.OrdinalIgnoreCase) ? "0" : value
                    : value;
            }).ToArray());
            return createSql + DatabaseTools.InsertSql(session.Dialect, target,
                mapped.Select(m => m.Target).ToList(), rowsSql);
        }

        header.IsCheckedChanged += (_, _) => MapColumns();
        choose.Click += async (_, _) =>
        {
            try
            {
                path = await PickPath(window, false, "data.csv");
                if (path is null) return;
                // The strict UTF-8 decoder throws on invalid bytes instead of substituting
                // replacement characters, so files in another encoding are rejected with an error.
                var text = await File.ReadAllTextAsync(path, new UTF8Encoding(false, true));
                // Checks that quotes balance before parsing. Inside a quoted field a doubled quote
                // is an escaped quote and is skipped as a pair; any other quote toggles the state.
                // For "a""b" the scan opens, skips the pair and closes, so it passes; a field left
                // open at the end of the text is rejected.
                var quoted = false;
                for (var i = 0; i < text.Length; i++)
                {
                    if (text[i] != '"') continue;
                    if (quoted && i + 1 < text.Length && text[i + 1] == '"') i++;
                    else quoted = !quoted;
                }
                if (quoted)
                    throw new ArgumentException("The CSV contains an unclosed quoted field.");
                // A leading byte order mark is removed, and only a .tsv extension switches the
                // separator to tab.
                rows = Csv.Parse(text.TrimStart('\uFEFF'),
                    Path.GetExtension(path).Equals(".tsv", StringComparison.OrdinalIgnoreCase)
                    ? '\t' : ',');
                // Options, mappings and buttons appear only when the file has rows; the new table
                // name defaults to the file name without extension, for example "sales.csv"
                // becomes "sales".
                grid.IsVisible = fileOptions.IsVisible = hint.IsVisible = rows.Count > 0;
                newTarget.IsVisible = rows.Count > 0 && mode.SelectedIndex == 0;
                review.IsEnabled = run.IsEnabled = rows.Count > 0;
                name.Text = Path.GetFileNameWithoutExtension(path);
                fileLabel.Text = $"{Path.GetFileName(path)} · {DataRows().Count:N0} rows";
                MapColumns();
                status.Text = "";
            }
            catch (Exception e) { status.Text = Error(e); }
        };
        // Switching modes toggles the new-table and existing-table fields and reloads the target
        // columns, which remaps all columns; edits made in the grid are lost.
        mode.SelectionChanged += async (_, _) =>
        {
            newTarget.IsVisible = rows.Count > 0 && mode.SelectedIndex == 0;
            addId.IsVisible = mode.SelectedIndex == 0;
            targetField.IsVisible = mode.SelectedIndex == 1;
            targets.IsVisible = mode.SelectedIndex == 1;
            name.IsVisible = mode.SelectedIndex == 0;
            schema.IsVisible = mode.SelectedIndex == 0
                && session.Dialect != SqlDialect.Sqlite;
            await ReloadTarget();
        };
        targets.SelectionChanged += async (_, _) => await ReloadTarget();
        // Loads the selected existing table's columns, or clears them when none is selected, and
        // remaps. Errors go to the status text because this runs from event handlers.
        async Task ReloadTarget()
        {
            try
            {
                targetColumns = targets.SelectedIndex < 0 ? []
                    : await session.Connection.ColumnsAsync(tables[targets.SelectedIndex]);
                MapColumns();
            }
            catch (Exception e) { status.Text = Error(e); }
        }
        review.Click += (_, _) =>
        {
            try
            {
                preview.IsVisible = true;
                preview.Text = Sql();
                status.Text = $"{DataRows().Count:N0} rows ready for review.";
            }
            catch (Exception e) { status.Text = Error(e); }
        };
        // The importing flag and the disabled Close button keep the dialog open until Apply
        // returns. The status counts data rows, which match the rows inserted when the import
        // succeeds.
        run.Click += async (_, _) =>
        {
            importing = true;
            choose.IsEnabled = close.IsEnabled = run.IsEnabled = false;
            try
            {
                var sqlText = Sql();
                preview.IsVisible = true;
                preview.Text = sqlText;
                var applied = await Apply(window, session, "Import data",
                    sqlText, session.Dialect == SqlDialect.Mysql
                    && mode.SelectedIndex == 0
                    ? "MySQL CREATE TABLE commits implicitly. If inserts fail, the new empty table may remain. Rows import in a transaction."
                    : null);
                status.Text = applied ? $"Imported {DataRows().Count:N0} rows."
                    : "Import cancelled.";
            }
            catch (Exception e) { status.Text = Error(e); }
            finally
            {
                importing = false;
                choose.IsEnabled = close.IsEnabled = run.IsEnabled = true;
            }
        };
        close.Click += (_, _) => window.Close();
        // Closing is refused while the import transaction runs.
        window.Closing += (_, e) =>
        {
            if (importing)
            {
                e.Cancel = true;
                status.Text = "Wait for the import transaction to finish.";
            }
        };
        targets.IsVisible = table is not null;
        name.IsVisible = table is null;
        form.Children.Add(Row(choose, fileLabel));
        form.Children.Add(fileOptions);
        form.Children.Add(Field("Import into", mode));
        form.Children.Add(targetField);
        form.Children.Add(newTarget);
        form.Children.Add(hint);
        form.Children.Add(grid);
        form.Children.Add(preview);
        form.Children.Add(status);
        form.Children.Add(Row(review, run, close));
        // Loads the columns of a preselected table before the window opens, so the first file
        // chosen maps against that table's names.
        await ReloadTarget();
        await window.ShowDialog(owner);
    }

    /// <summary>
    /// One grid row of the import mapping. Source is the column's position in each parsed row;
    /// Target and Type are editable in the grid, and a blank Target skips the column.
    /// </summary>
    public sealed class ImportMapping
    {
        public int Source { get; init; }
        public string Header { get; init; } = "";
        public string Sample { get; init; } = "";
        public string Target { get; set; } = "";
        public string Type { get; set; } = "TEXT";
    }

    /// <summary>
    /// Builds an editable grid with one column per field, bound by property name; check box fields
    /// show as check boxes and text fields share the width. The source must be an enumerable
    /// collection, because it is cast to IEnumerable.
    /// </summary>
    internal static DataGrid DesignGrid(object source, params (string Name, bool IsCheckBox)[] fields)
    {
        var grid = new DataGrid
        {
            ItemsSource = (System.Collections.IEnumerable)source,
            AutoGenerateColumns = false,
            Height = 220,
            CanUserResizeColumns = true,
        };
        foreach (var field in fields)
        {
            grid.Columns.Add(field.IsCheckBox
                ? new DataGridCheckBoxColumn
                {
                    Header = field.Name,
                    Binding = new Avalonia.Data.Binding(field.Name),
                }
                : new DataGridTextColumn
                {
                    Header = field.Name,
                    Binding = new Avalonia.Data.Binding(field.Name),
                    Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                });
        }
        return grid;
    }

    /// <summary>
    /// Wraps a design grid with Add and Remove buttons. Both commit any open cell edit first, so a
    /// pending value is saved to its row before the collection changes. Remove acts only when the
    /// selected item is of type T.
    /// </summary>
    internal static Control Editor<T>(string label, DataGrid grid,
        ObservableCollection<T> collection, Func<T> create)
    {
        var panel = new StackPanel { Spacing = 8 };
        var add = new Button { Content = "Add " + label };
        var remove = new Button { Content = "Remove selected " + label };
        add.Click += (_, _) =>
        {
            grid.CommitEdit();
            collection.Add(create());
        };
        remove.Click += (_, _) =>
        {
            grid.CommitEdit();
            if (grid.SelectedItem is T selected) collection.Remove(selected);
        };
        panel.Children.Add(grid);
        panel.Children.Add(Row(add, remove));
        return panel;
    }

    /// <summary>
    /// The table designer. For an existing table it loads columns, indexes and foreign keys and
    /// keeps each loaded item as Original, so TableDesign.Sql can compare the edited lists with the
    /// loaded ones and emit only the changes. A new table starts with one id primary key column
    /// (INTEGER on SQLite, BIGINT otherwise).
    /// </summary>
    private static async Task Designer(Window owner, SessionViewModel session, TableRef? table)
    {
        IReadOnlyList<ColumnInfo> originalCols = table is { } t
            ? await session.Connection.ColumnsAsync(t) : [];
        IReadOnlyList<IndexInfo> originalIndexes = table is { } tIndex
            ? await session.Connection.IndexesAsync(tIndex) : [];
        IReadOnlyList<ForeignKeyInfo> originalKeys = table is { } tKey
            ? await ForeignKeys(session, tKey) : [];
        var columns = new ObservableCollection<DesignColumn>(originalCols.Select(c => new DesignColumn
        {
            Original = c,
            Name = c.Name,
            Type = c.Type,
            Nullable = c.Nullable,
            Default = c.DefaultValue ?? "",
            PrimaryKey = c.PkPosition is > 0,
        }));
        if (columns.Count == 0) columns.Add(new DesignColumn
        {
            Name = "id", Type = session.Dialect == SqlDialect.Sqlite ? "INTEGER" : "BIGINT",
            Nullable = false, PrimaryKey = true,
        });
        // Primary indexes are left out because the primary key is edited through each column's
        // PrimaryKey flag.
        var indexes = new ObservableCollection<DesignIndex>(originalIndexes
            .Where(i => !i.Primary).Select(i => new DesignIndex
            {
                Name = i.Name,
                Columns = string.Join(", ", i.Columns),
                Unique = i.Unique,
                Original = i,
            }));
        var keys = new ObservableCollection<DesignForeignKey>(originalKeys
            .Select(k => new DesignForeignKey
            {
                Name = k.Name,
                Column = k.Column,
                Schema = k.RefTable.Schema ?? "",
                Table = k.RefTable.Name,
                RefColumn = k.RefColumn,
                Original = k,
            }));
        var form = Form();
        var window = ToolWindow(owner, table is null ? "Create table"
            : "Design " + table.Value.DisplayName,
            new ScrollViewer { Content = form }, width: 980, height: 740);
        var name = new TextBox { Text = table?.Name ?? "new_table" };
        // The schema can only be set for a new table and is hidden for SQLite; for SQLite the Sql
        // builder uses the existing table's schema, or none for a new table.
        var schema = new TextBox
        {
            Text = table?.Schema ?? session.Schemas.FirstOrDefault()?.Name ?? "",
            IsEnabled = table is null,
            IsVisible = session.Dialect != SqlDialect.Sqlite,
        };
        var colsGrid = DesignGrid(columns, ("Name", false), ("Type", false), ("Nullable", true),
            ("Default", false), ("PrimaryKey", true));
        var idxGrid = DesignGrid(indexes, ("Name", false), ("Columns", false), ("Unique", true));
        var fkGrid = DesignGrid(keys, ("Name", false), ("Column", false), ("Schema", false),
            ("Table", false), ("RefColumn", false));
        var tabs = new TabControl
        {
            Items =
            {
                new TabItem { Header = "Columns", Content = Editor("column", colsGrid, columns, () => new()) },
                new TabItem { Header = "Indexes", Content = Editor("index", idxGrid, indexes, () => new()) },
                new TabItem { Header = "Foreign keys", Content = Editor("foreign key", fkGrid, keys, () => new()) },
            },
        };
        var preview = SqlBox();
        var status = Label("");
        bool designing = false;
        var review = new Button { Content = "Review SQL" };
        var apply = new Button { Content = "Apply…" };
        apply.Classes.Add("accent");
        var close = new Button { Content = "Close" };
        string Sql()
        {
            colsGrid.CommitEdit(); idxGrid.CommitEdit(); fkGrid.CommitEdit();
            return TableDesign.Sql(session.Dialect,
                new TableRef(session.Dialect == SqlDialect.Sqlite ? table?.Schema : schema.Text, name.Text ?? ""),
                table, columns, originalCols, indexes, originalIndexes, keys, originalKeys);
        }
        review.Click += (_, _) =>
        {
            try
            {
                preview.Text = Sql();
                // TableDesign.Sql returns empty text when the edits match the loaded definition,
                // which is reported as no changes.
                status.Text = preview.Text.Length == 0 ? "No changes." : "Review the generated SQL before applying.";
            }
            catch (Exception e) { status.Text = Error(e); }
        };
        apply.Click += async (_, _) =>
        {
            designing = true;
            apply.IsEnabled = close.IsEnabled = false;
            try
            {
                var sqlText = Sql();
                preview.Text = sqlText;
                var applied = await Apply(window, session, "Apply table design",
                    sqlText, session.Dialect == SqlDialect.Mysql
                        ? "MySQL DDL commits implicitly. Earlier successful changes remain if a later statement fails. Review each statement." : null);
                // After a successful apply the Original values are stale, so Apply stays disabled
                // and the user is told to reload rather than build another diff against the old
                // definition.
                status.Text = applied
                    ? "Table design applied. Reload before making further changes."
                    : "Apply cancelled.";
                apply.IsEnabled = !applied;
            }
            catch (Exception e) { status.Text = Error(e); apply.IsEnabled = true; }
            finally
            {
                designing = false;
                close.IsEnabled = true;
            }
        };
        close.Click += (_, _) => window.Close();
        window.Closing += (_, e) =>
        {
            if (designing)
            {
                e.Cancel = true;
                status.Text = "Wait for the design operation to finish.";
            }
        };
        form.Children.Add(Field("Table name", name));
        var schemaField = Field("Schema / database", schema);
        schemaField.IsVisible = schema.IsVisible;
        form.Children.Add(schemaField);
        form.Children.Add(tabs);
        form.Children.Add(preview);
        form.Children.Add(status);
        form.Children.Add(Row(review, apply, close));
        await window.ShowDialog(owner);
    }

    /// <summary>
    /// Shows an entity-relationship diagram for one schema. Load runs when the window opens and
    /// whenever the schema changes; it reads columns and foreign keys table by table, then sets the
    /// diagram's tables and lays them out.
    /// </summary>
    private static async Task Er(Window owner, SessionViewModel session)
    {
        var form = Form();
        var diagram = new ErDiagram();
        var window = ToolWindow(owner, "Entity relationships", form,
            width: 1120, height: 760);
        var schemas = new ComboBox
        {
            ItemsSource = session.Schemas.Select(s => s.Name).ToList(),
            SelectedIndex = Math.Max(0, session.Schemas.ToList().FindIndex(s =>
                s.Name == session.DefaultSchema)),
            MinWidth = 200,
        };
        var status = Label("Drag a table header to arrange the diagram.");
        var layout = new Button { Content = "Auto layout" };
        var zoomOut = new Button { Content = "Zoom out" };
        var zoomIn = new Button { Content = "Zoom in" };
        var zoom = Label("100%");
        var save = new Button { Content = "Save PNG…" };
        var close = new Button { Content = "Close" };
        // Zoom is clamped to 30%–250% and each button press moves it by 10 points, for example
        // 100% to 110%. The diagram is resized and redrawn at the new zoom.
        void Zoom(double value)
        {
            diagram.Zoom = Math.Clamp(value, 0.3, 2.5);
            zoom.Text = $"{diagram.Zoom:P0}";
            diagram.Resize();
            diagram.InvalidateVisual();
        }
        // Each Load takes the next request number; if the schema selection changes during a load,
        // the older load sees a newer number after its queries and discards its partial results
        // and errors.
        int request = 0;
        async Task Load()
        {
            var current = ++request;
            if (schemas.SelectedIndex < 0) return;
            status.Text = "Loading schema…";
            var tableRefs = session.Schemas[schemas.SelectedIndex].Tables
                .Where(t => !t.Ref.IsView).Select(t => t.Ref).ToList();
            var tables = new List<ErTable>();
            try
            {
                foreach (var item in tableRefs)
                {
                    var cols = await session.Connection.ColumnsAsync(item);
                    var keys = await ForeignKeys(session, item);
                    if (current != request) return;
                    tables.Add(new ErTable(item, cols, keys));
                }
                diagram.Tables = tables;
                diagram.AutoLayout();
                // The count sums every table's foreign-key entries, so a composite key counts once
                // per column.
                status.Text = tables.Count == 0 ? "This schema has no tables."
                    : $"{tables.Count} tables · {tables.Sum(t => t.Keys.Count)} " +
                        "foreign-key columns. Drag table headers to arrange.";
            }
            catch (Exception e) { if (current == request) status.Text = Error(e); }
        }
        schemas.SelectionChanged += async (_, _) => await Load();
        layout.Click += (_, _) => diagram.AutoLayout();
        zoomOut.Click += (_, _) => Zoom(diagram.Zoom - 0.1);
        zoomIn.Click += (_, _) => Zoom(diagram.Zoom + 0.1);
        save.Click += async (_, _) =>
        {
            try
            {
                var path = await PickPath(window, true,
                    (schemas.SelectedItem as string ?? "schema") + "-er.png");
                if (path is not null) { SavePng(diagram, path); status.Text = "Diagram PNG saved."; }
            }
            catch (Exception e) { status.Text = Error(e); }
        };
        close.Click += (_, _) => window.Close();
        form.Children.Add(Row(schemas, layout, zoomOut, zoom, zoomIn, save));
        form.Children.Add(new ScrollViewer
        {
            Content = diagram,
            Height = 550,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Top,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives
                .ScrollBarVisibility.Auto,
        });
        form.Children.Add(status);
        form.Children.Add(close);
        window.Opened += async (_, _) => await Load();
        await window.ShowDialog(owner);
    }

    /// <summary>
    /// Renders a control off-screen to a PNG at twice its layout size and 192 DPI. A control that
    /// has not been laid out has zero size and is rejected. The size check multiplies width, height
    /// and 4: a 3000×3000 control gives 36,000,000 and passes, while 3200×3200 gives 40,960,000 and
    /// is refused.
    /// </summary>
    internal static void SavePng(Control control, string path)
    {
        var size = control.Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0)
            throw new InvalidOperationException("Wait for the view to finish drawing before exporting.");
        // Render off-screen for a crisp 2x PNG and cap memory-sensitive
        // exports.
        if (size.Width * size.Height * 4 > 40_000_000)
            throw new InvalidOperationException("The diagram is too large for PNG export. Select a smaller schema.");
        const double exportScale = 2;
        using var bitmap = new RenderTargetBitmap(new PixelSize(
                (int)Math.Ceiling(size.Width * exportScale),
                (int)Math.Ceiling(size.Height * exportScale)),
            new Vector(96 * exportScale, 96 * exportScale));
        bitmap.Render(control);
        bitmap.Save(path, PngBitmapEncoderOptions.Default);
    }

    /// <summary>
    /// Lets the user pick a value for a foreign-key column from the referenced table, then passes
    /// it to selected and closes. Only table tabs are handled. Keys without a known referenced
    /// column are reported, and composite keys, found as several entries sharing the key's name,
    /// are refused.
    /// </summary>
    public static async Task ShowForeignKeyAsync(Window owner, TabViewModel tab,
        string column, Action<string> selected)
    {
        if (tab.TableRef is not { } table) return;
        try
        {
            var keys = await ForeignKeys(tab.Session, table);
            var fk = keys.FirstOrDefault(k => k.Column == column);
            if (fk is null || fk.RefColumn.Length == 0)
            {
                await Message(owner, "This column has no available foreign-key target.");
                return;
            }
            // A composite key copied into a scalar editor would leave
            // unlisted columns unchanged and can create a no-match FK error.
            if (keys.Count(k => k.Name == fk.Name) > 1)
            {
                await Message(owner,
                    "This is a composite foreign key. Edit the related column values together to preserve the key.");
                return;
            }
            var form = Form();
            var window = ToolWindow(owner, "Choose " + fk.RefTable.DisplayName + "." + fk.RefColumn, form, 860, 620);
            var search = new TextBox { PlaceholderText = "Search referenced values" };
            var find = new Button { Content = "Search" };
            var prev = new Button { Content = "Previous" };
            var next = new Button { Content = "Next" };
            var choose = new Button { Content = "Use selected value" };
            choose.Classes.Add("accent");
            var close = new Button { Content = "Cancel" };
            var status = Label("");
            var grid = new ResultGrid { Height = 410, SelectionMode = DataGridSelectionMode.Single };
            // Paging state: page counts from zero, loading blocks overlapping loads, current holds
            // the last page for Choose, and filter is the search text applied by the last search.
            IReadOnlyList<ColumnInfo> metadata = [];
            int page = 0; bool loading = false;
            QueryResult? current = null;
            string filter = "";
            async Task Load()
            {
                if (loading) return;
                loading = true;
                find.IsEnabled = prev.IsEnabled = next.IsEnabled = choose.IsEnabled = false;
                try
                {
                    var dialect = tab.Session.Dialect;
                    var textType = dialect == SqlDialect.Mysql ? "CHAR" : "TEXT";
                    // The search turns the referenced column into lower-case text and matches it
                    // with LIKE, using '!' as the escape character. '!' is escaped first so the
                    // escapes added for '%' and '_' are not doubled: "50%_off" becomes the pattern
                    // "%50!%!_off%". MySQL casts to CHAR and other dialects to TEXT.
                    var searchSql = filter.Length == 0 ? null
                        : "LOWER(CAST(" + Dialect.QuoteIdentifier(dialect, fk.RefColumn) + " AS "
                            + textType + ")) LIKE " + Dialect.QuoteLiteral(dialect,
                                "%" + filter.ToLowerInvariant().Replace("!", "!!")
                                .Replace("%", "!%").Replace("_", "!_") + "%") + " ESCAPE '!'";
                    // Pages hold 100 rows ordered by the referenced column, so page 3 (index 2)
                    // starts at offset 200.
                    var sql = Dialect.PageSql(dialect, fk.RefTable,
                        metadata.Select(c => c.Name).ToList(), whereClause: searchSql,
                        orderBy: [(fk.RefColumn, true)], limit: 100, offset: page * 100);
                    current = (await tab.Session.RunAsync(sql)).First();
                    if (current.Error is { } error) throw new DatabaseException(error);
                    grid.SetColumns(current.Columns, new HashSet<string>(), false, current.Rows, null);
                    grid.ItemsSource = GridRows.Build(current, _ => null);
                    status.Text = $"Page {page + 1} · {current.Rows.Count} rows";
                }
                catch (Exception e) { status.Text = Error(e); current = null; }
                finally
                {
                    loading = false;
                    find.IsEnabled = true;
                    // Next is enabled only after a full page of 100 rows, and Choose only when the
                    // page has rows; after an error current is null, so both stay disabled.
                    prev.IsEnabled = page > 0;
                    next.IsEnabled = current?.Rows.Count == 100;
                    choose.IsEnabled = current?.Rows.Count > 0;
                }
            }
            find.Click += async (_, _) => { page = 0; filter = search.Text ?? ""; await Load(); };
            search.KeyDown += async (_, e) =>
            {
                if (e.Key == Avalonia.Input.Key.Enter)
                {
                    page = 0; filter = search.Text ?? ""; await Load();
                    e.Handled = true;
                }
            };
            prev.Click += async (_, _) => { page = Math.Max(0, page - 1); await Load(); };
            next.Click += async (_, _) => { page++; await Load(); };
            // The referenced column's ordinal is looked up in the current result, so the cell
            // handed to selected is that column's value from the selected row.
            void Choose()
            {
                if (current is null || grid.SelectedItem is not GridRow row) return;
                var ordinal = current.Columns.First(c => c.Name == fk.RefColumn).Index;
                selected(row.Cells[ordinal]);
                window.Close();
            }
            choose.Click += (_, _) => Choose();
            grid.DoubleTapped += (_, _) => Choose();
            close.Click += (_, _) => window.Close();
            form.Children.Add(Row(search, find));
            form.Children.Add(grid);
            form.Children.Add(status);
            form.Children.Add(Row(prev, next, choose, close));
            // The referenced table's column list is loaded before the first page, because PageSql
            // selects those columns by name.
            metadata = await tab.Session.Connection.ColumnsAsync(fk.RefTable);
            await Load();
            await window.ShowDialog(owner);
        }
        catch (Exception e) { await Message(owner, Error(e)); }
    }

    /// <summary>
    /// Copies one table's rows to another writable, non-MongoDB connection, which may be the source
    /// itself. All rows are read into memory in pages, then one script (an optional CREATE TABLE
    /// plus INSERTs) is built and run through Apply on the destination. The cts is passed down so
    /// Cancel can stop both reading and applying.
    /// </summary>
    private static async Task Transfer(Window owner, SessionViewModel source,
        TableRef table)
    {
        var form = Form();
        var window = ToolWindow(owner, "Transfer " + table.DisplayName, form, 680, 500);
        var sessions = source.App.Sessions
            .Where(s => s.Dialect != SqlDialect.Mongo && !s.Config.ReadOnly).ToList();
        var target = new ComboBox
        {
            ItemsSource = sessions.Select(s => s.DisplayName).ToList(),
            SelectedIndex = -1,
        };
        var connect = new Button { Content = "Connect target" };
        var schema = new TextBox { PlaceholderText = "Target schema / database" };
        var name = new TextBox { Text = table.Name };
        var create = new CheckBox { Content = "Create target table with mapped types", IsChecked = true };
        var status = Label("Copies table data. Indexes, triggers, defaults and constraints are not copied. Binary columns require an engine-native backup.");
        var run = new Button { Content = "Review transfer…" };
        run.Classes.Add("accent");
        var close = new Button { Content = "Close" };
        CancellationTokenSource? cts = null;
        target.SelectionChanged += (_, _) =>
        {
            if (target.SelectedIndex >= 0)
            {
                var selected = sessions[target.SelectedIndex];
                schema.Text = selected.DefaultSchema;
                schema.IsVisible = selected.Dialect != SqlDialect.Sqlite;
                status.Text = selected.IsConnected
                    ? "Target connected." : "Connect the target before transferring.";
            }
        };
        connect.Click += async (_, _) =>
        {
            if (target.SelectedIndex < 0) return;
            connect.IsEnabled = false;
            try
            {
                var selected = sessions[target.SelectedIndex];
                await selected.ConnectAsync();
                status.Text = selected.IsConnected ? "Target connected." : selected.Failure;
                schema.Text = selected.DefaultSchema;
            }
            finally { connect.IsEnabled = true; }
        };
        run.Click += async (_, _) =>
        {
            if (target.SelectedIndex < 0)
            {
                status.Text = "Choose a target connection.";
                return;
            }
            var destination = sessions[target.SelectedIndex];
            if (!destination.IsConnected)
            {
                status.Text = "Connect the target first.";
                return;
            }
            var targetTable = new TableRef(
                destination.Dialect == SqlDialect.Sqlite ? null : schema.Text?.Trim(),
                name.Text?.Trim() ?? "");
            // A target name is required, and copying a table onto itself within the same session
            // is refused.
            if (targetTable.Name.Length == 0 || (source == destination
                && targetTable == table))
            {
                status.Text = "Choose a different, named target table.";
                return;
            }
            cts = new();
            run.IsEnabled = false;
            close.Content = "Cancel transfer";
            try
            {
                var metadata = await source.Connection.ColumnsAsync(
                    table, cts.Token);
                // Each source type is mapped once before any rows are read, so a failure in
                // mapping stops the transfer early.
                foreach (var column in metadata)
                    DatabaseTools.TransferType(destination.Dialect, column.Type);
                var names = metadata.Select(c => c.Name).ToArray();
                // Pages are ordered by the primary key columns in key order, so offsets move over
                // a stable order; a table without a primary key gets no ordering.
                var ordered = metadata
                    .Where(c => c.PkPosition is > 0)
                    .OrderBy(c => c.PkPosition).Select(c => (c.Name, true))
                    .ToList();
                var rows = new List<string[]>();
                for (var page = 0;; page++)
                {
                    var result = (await source.RunAsync(Dialect.PageSql(
                        source.Dialect, table, names, orderBy: ordered,
                        limit: 5000, offset: page * 5000),
                        ct: cts.Token)).FirstOrDefault()
                        ?? throw new InvalidOperationException(
                            "The source returned no result.");
                    if (result.Error is { } sourceFailure)
                        throw new DatabaseException(sourceFailure);
                    // Values are reordered into metadata order by looking up each column in the
                    // result. Boolean-like source columns (a type containing "bool", or
                    // tinyint(1)) mapped to BOOLEAN or INTEGER are normalised: "1", "t" and "true"
                    // count as true and any other non-null value as false, written as true/false
                    // for PostgreSQL and 1/0 otherwise. A PostgreSQL "t" thus becomes "1" on
                    // MySQL.
                    rows.AddRange(result.Rows.Select(row => metadata.Select(c =>
                    {
                        var value = row.Values[result.Columns.First(m
                            => m.Name == c.Name).Index];
                        if (value is not null &&
                            DatabaseTools.TransferType(
                                destination.Dialect, c.Type) is "BOOLEAN"
                            or "INTEGER" && (c.Type.Contains("bool",
                                StringComparison.OrdinalIgnoreCase)
                            || c.Type == "tinyint(1)"))
                        {
                            value = destination.Dialect
                                    == SqlDialect.Postgres
                                ? value is "1" or "t" or "true" ? "true" : "false"
                                : value is "1" or "t" or "true" ? "1" : "0";
                        }
                        return value;
                    }).ToArray()));
                    status.Text = $"Read {rows.Count:N0} source rows…";
                    // A page shorter than 5000 rows is the last one; a table with exactly 5000
                    // rows needs one more, empty query.
                    if (result.Rows.Count < 5000) break;
                }
                cts.Token.ThrowIfCancellationRequested();
                // The created table uses mapped types and makes every column nullable; indexes,
                // defaults and constraints are not created.
                var sqlText = (create.IsChecked == true
                    ? TableDesign.Sql(destination.Dialect, targetTable, null,
                        metadata.Select(c => new DesignColumn
                        {
                            Name = c.Name,
                            Type = DatabaseTools.TransferType(destination.Dialect,
                                c.Type),
                            Nullable = true,
                        }).ToList(), Array.Empty<ColumnInfo>(),
                        Array.Empty<DesignIndex>(), Array.Empty<IndexInfo>(),
                        Array.Empty<DesignForeignKey>(),
                        Array.Empty<ForeignKeyInfo>()) : "")
                    + "\n" + DatabaseTools.InsertSql(destination.Dialect,
                        targetTable, names, rows);
                var applied = await Apply(window, destination, "Transfer table data",
                    sqlText, "Source data was read in pages; concurrent source writes may affect the copy. " +
                    (destination.Dialect == SqlDialect.Mysql
                        && create.IsChecked == true
                        ? "MySQL table creation commits separately. A failed row transfer may leave an empty table."
                        : "Destination writes run in a transaction."), cts.Token);
                status.Text = applied ? $"Transferred {rows.Count:N0} rows to " +
                    $"{destination.DisplayName} / {targetTable.DisplayName}."
                    : "Transfer cancelled.";
            }
            catch (OperationCanceledException)
            {
                status.Text = "Transfer cancelled; any active destination row transaction was rolled back. A created MySQL table may remain.";
            }
            catch (Exception e) { status.Text = Error(e); }
            finally
            {
                cts.Dispose();
                cts = null;
                run.IsEnabled = true;
                close.Content = "Close";
            }
        };
        // While the transfer runs, Close and window closing request cancellation instead; the
        // window stays open until it has finished.
        close.Click += (_, _) =>
        {
            if (cts is not null) cts.Cancel(); else window.Close();
        };
        window.Closing += (_, e) =>
        {
            if (cts is not null) { cts.Cancel(); e.Cancel = true; }
        };
        form.Children.Add(Field("Target connection", target));
        form.Children.Add(connect);
        form.Children.Add(Field("Schema / database", schema));
        form.Children.Add(Field("Target table", name));
        form.Children.Add(create);
        form.Children.Add(status);
        form.Children.Add(Row(run, close));
        await window.ShowDialog(owner);
    }

    /// <summary>
    /// Shows a query plan as a tree and as raw rows. The statement starts from the selected tab: a
    /// table tab's export SQL or a query tab's text. ANALYZE is offered only for PostgreSQL, is
    /// refused on read-only connections and needs confirmation, because it executes the statement.
    /// </summary>
    private static async Task Explain(Window owner, SessionViewModel session)
    {
        var form = Form();
        var window = ToolWindow(owner, "Visual EXPLAIN", new ScrollViewer { Content = form }, 920, 760);
        var sql = SqlBox(session.SelectedTab?.IsTable == true
            ? session.SelectedTab.ExportSql ?? "" : session.SelectedTab?.Sql ?? "", false);
        var analyze = new CheckBox
        {
            Content = "ANALYZE — executes the statement",
            IsVisible = session.Dialect == SqlDialect.Postgres,
        };
        var run = new Button { Content = "Explain" };
        run.Classes.Add("accent");
        var status = Label("");
        var tree = new TreeView { MinHeight = 220 };
        var raw = SqlBox(readOnly: true);
        var close = new Button { Content = "Close" };
        run.Click += async (_, _) =>
        {
            run.IsEnabled = false;
            try
            {
                var statement = ExplainPlan.Sql(session.Dialect,
                    sql.Text ?? "", analyze.IsChecked == true);
                if (analyze.IsChecked == true)
                {
                    if (session.Config.ReadOnly)
                        throw new InvalidOperationException(
                            "EXPLAIN ANALYZE runs SQL. Use ordinary EXPLAIN on a read-only connection.");
                    if (!await ConfirmSqlDialog.ShowAsync(window,
                            "Run EXPLAIN ANALYZE",
                            "ANALYZE executes the statement, including any writes. Review it before running.",
                            statement, true)) return;
                }
                var result = (await session.RunAsync(
                    statement, null, true)).FirstOrDefault()
                    ?? throw new InvalidOperationException("No plan returned.");
                // The parsed plan root becomes one expanded tree item; the raw view joins each
                // row's values with tabs and rows with newlines.
                var plan = ExplainPlan.Parse(session.Dialect, result);
                tree.Items.Clear();
                tree.Items.Add(Node(plan));
                raw.Text = string.Join("\n", result.Rows.Select(r =>
                    string.Join("\t", r.Values)));
                status.Text = result.Summary;
            }
            catch (Exception e) { status.Text = Error(e); }
            finally { run.IsEnabled = true; }
        };
        close.Click += (_, _) => window.Close();
        form.Children.Add(Field("One SQL statement", sql));
        form.Children.Add(Row(analyze, run));
        form.Children.Add(status);
        form.Children.Add(tree);
        form.Children.Add(Field("Raw plan", raw));
        form.Children.Add(close);
        await window.ShowDialog(owner);
    }

    /// <summary>
    /// Builds the tree recursively. Each node shows its title in semibold, then its summary and
    /// detail only when they are not empty, and starts expanded.
    /// </summary>
    internal static TreeViewItem Node(PlanNode n)
    {
        var panel = new StackPanel { Spacing = 3 };
        panel.Children.Add(new TextBlock { Text = n.Title, FontWeight = FontWeight.SemiBold });
        if (n.Summary.Length > 0) panel.Children.Add(Label(n.Summary));
        if (n.Detail.Length > 0) panel.Children.Add(Label(n.Detail));
        var item = new TreeViewItem { Header = panel, IsExpanded = true };
        foreach (var child in n.Children) item.Items.Add(Node(child));
        return item;
    }

    /// <summary>
    /// Charts the selected tab's loaded rows: a table tab's visible result or a query tab's
    /// selected result. Draw copies the chosen kind, X column and Y column set into the chart and
    /// redraws it; each option change calls it again.
    /// </summary>
    private static async Task Chart(Window owner, SessionViewModel session)
    {
        var result = session.SelectedTab?.IsTable == true
            ? session.SelectedTab.VisibleResult : session.SelectedTab?.SelectedResult;
        if (result is null || !result.IsRowSet || result.Rows.Count == 0)
        {
            await Message(owner, "Run a query or load table rows before charting.");
            return;
        }
        var form = Form();
        var window = ToolWindow(owner, "Chart results", form, 1080, 740);
        // The selected index is cast straight to ChartKind, so the list order must match the enum
        // values 0, 1, 2 and so on, which GetNames returns in value order.
        var kind = new ComboBox { ItemsSource = Enum.GetNames<ChartKind>(),
            SelectedIndex = 0, MinWidth = 120 };
        var numeric = ResultChart.NumericColumns(result);
        // X defaults to the first non-numeric column, or the first column when all are numeric,
        // since FindIndex returns -1 and Math.Max turns it into 0.
        var x = new ComboBox
        {
            ItemsSource = result.Columns.Select(c => c.Name).ToList(),
            SelectedIndex = Math.Max(0, result.Columns.ToList().FindIndex(c
                => !numeric.Contains(c))),
            MinWidth = 180,
        };
        var chosen = new HashSet<int>();
        var series = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var chart = new ResultChart { Result = result, Height = 470 };
        var status = Label("Charts display up to 2,000 loaded rows. Choose numeric Y columns.");
        void Draw()
        {
            chart.Kind = (ChartKind)kind.SelectedIndex;
            // SelectedIndex is a position in the column list while XColumn and YColumns take each
            // column's Index, its ordinal in the result rows.
            chart.XColumn = result.Columns[x.SelectedIndex].Index;
            chart.YColumns = result.Columns.Where(c => chosen.Contains(c.Index))
                .Select(c => c.Index).ToArray();
            status.Text = chart.Kind == ChartKind.Pie
                ? "Pie charts use positive values, grouped by X. Displays up to 2,000 loaded rows."
                : "Charts display up to 2,000 loaded rows. Choose numeric Y columns.";
            chart.InvalidateVisual();
        }
        kind.SelectionChanged += (_, _) => Draw();
        x.SelectionChanged += (_, _) => Draw();
        // One numeric column other than X starts checked, so the first drawing has a series. When
        // every numeric column is X, none starts checked.
        var preferred = numeric.FirstOrDefault(c => c.Index != result.Columns[x.SelectedIndex].Index);
        foreach (var c in numeric)
        {
            var check = new CheckBox { Content = c.Name, IsChecked = c == preferred };
            if (check.IsChecked == true) chosen.Add(c.Index);
            check.IsCheckedChanged += (_, _) =>
            {
                if (check.IsChecked == true) chosen.Add(c.Index); else chosen.Remove(c.Index);
                Draw();
            };
            series.Children.Add(check);
        }
        var save = new Button { Content = "Save PNG…" };
        var close = new Button { Content = "Close" };
        save.Click += async (_, _) =>
        {
            try
            {
                var path = await PickPath(window, true, "chart.png");
                if (path is null) return;
                SavePng(chart, path);
                status.Text = "Chart PNG saved.";
            }
            catch (Exception e) { status.Text = Error(e); }
        };
        close.Click += (_, _) => window.Close();
        form.Children.Add(Row(Field("Type", kind), Field("X column", x), save));
        form.Children.Add(new ScrollViewer
        {
            Content = series,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        });
        form.Children.Add(chart);
        form.Children.Add(status);
        form.Children.Add(close);
        // The first Draw runs before the window is shown, so the chart opens with the default
        // choices already applied.
        Draw();
        await window.ShowDialog(owner);
    }
}
