/*
 * Edits one connection through a working clone of the given config; kind, SSH auth mode and
 * whether SSH is on are kept as separate observable fields and mirrored into that clone. Many
 * setters change the clone and then assign a fresh clone to Config, so that every dependent
 * property raises a change for the bound form. Secrets are read from the app's secret store once,
 * at construction, and held as plain strings. Both tests and Save go through Effective(), which
 * drops the tunnel when it is off. Save writes the secrets and the config, then adds a new session
 * or updates the one with the same id.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyDB.Core.Drivers;
using EasyDB.Core.Model;
using EasyDB.Core.Secrets;
using EasyDB.Core.Ssh;

namespace EasyDB.App.ViewModels;

/// <summary>Edits one connection, in Edit Connection, its Connection and SSH tunnel tabs.</summary>
public sealed partial class ConnectionEditorViewModel : ObservableObject
{
    /// <summary>
    /// Used by Save to pick between adding a session and updating an existing one.
    /// </summary>
    private readonly AppViewModel _app;
    private readonly bool _isNew;
    /// <summary>
    /// Remembers which test ran last, so TrustAndTestAsync repeats that same test.
    /// </summary>
    private bool _lastTestSsh;

    /// <summary>
    /// Assigning a new instance raises changes for every listed property; changing fields on the
    /// current instance raises none.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Ssh), nameof(IsServer), nameof(IsSqlite), nameof(IsPostgres), nameof(PortValue),
        nameof(SshPortValue), nameof(IsSupabase), nameof(SupabaseRef), nameof(SupabaseRegion), nameof(SupabaseMode),
        nameof(IsSupabasePooler))]
    private ConnectionConfig _config;

    public static readonly DatabaseKind[] SupportedKinds = Enum.GetValues<DatabaseKind>();

    public SshConfig Ssh => Config.Ssh;
    public bool IsServer => Config.Kind.IsServer();
    public bool IsSqlite => Config.Kind == DatabaseKind.Sqlite;
    public bool IsPostgres => Config.Kind == DatabaseKind.Postgres;
    public bool IsSupabase
    {
        get => Config.Supabase is not null;
        set
        {
            // Setting the current value does nothing. Turning it on creates a fresh Supabase
            // config and names an unnamed connection "Supabase"; turning it off discards that
            // config.
            if (value == IsSupabase) return;
            Config.Supabase = value ? new SupabaseConfig() : null;
            if (value && Config.Name.Length == 0) Config.Name = "Supabase";
            Reapply();
        }
    }


    public string SupabaseRef
    {
        get => Config.Supabase?.ProjectRef ?? "";
        set
        {
            if (Config.Supabase is { } s) { s.ProjectRef = value.Trim(); Reapply(); }
        }
    }


    public string SupabaseRegion
    {
        get => Config.Supabase?.Region ?? "";
        set
        {
            // Any stored pooler host is cleared before the Supabase settings are applied again.
            if (Config.Supabase is { } s) { s.Region = value.Trim(); s.PoolerHost = ""; Reapply(); }
        }
    }


    public SupabaseMode SupabaseMode
    {
        // Reads as Session when no Supabase config exists.
        get => Config.Supabase?.Mode ?? SupabaseMode.Session;
        set
        {
            if (Config.Supabase is { } s) { s.Mode = value; Reapply(); }
        }
    }


    /// <summary>
    /// True only when Supabase is on and its mode is not Direct.
    /// </summary>
    public bool IsSupabasePooler => Config.Supabase is { } s && s.Mode != SupabaseMode.Direct;

    /// <summary>
    /// Lets the Supabase config write its values into Config, then reassigns a clone so the form
    /// sees the changes.
    /// </summary>
    private void Reapply()
    {
        Config.Supabase?.Apply(Config);
        Config = Config.Clone();
    }
    public bool IsSshKeyFile => SshAuthMode == SshAuth.Key;
    public bool IsSshPassword => SshAuthMode == SshAuth.Password;
    public bool IsSshAgent => SshAuthMode == SshAuth.Agent;

    /// <summary>Port as a double, for NumericUpDown's Value binding.</summary>
    public double PortValue { get => Config.Port; set { if (!double.IsNaN(value)) Config.Port = (int)value; } }
    /// <summary>
    /// NaN is ignored and leaves the port as it was; other values are truncated, so 2222.7 becomes
    /// 2222.
    /// </summary>
    public double SshPortValue { get => Ssh.Port; set { if (!double.IsNaN(value)) Ssh.Port = (int)value; } }

    public IReadOnlyList<DatabaseKind> Kinds { get; } = SupportedKinds;
    public IReadOnlyList<SslMode> SslModes { get; } = Enum.GetValues<SslMode>();
    public IReadOnlyList<SshAuth> SshAuths { get; } = Enum.GetValues<SshAuth>();
    public IReadOnlyList<EnvironmentColor> Colors { get; } = Enum.GetValues<EnvironmentColor>();

    /// <summary>Database password; stored in the keychain, never in the JSON file.</summary>
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _sshPassword = "";
    [ObservableProperty] private string _sshPassphrase = "";
    public IReadOnlyList<SupabaseMode> SupabaseModes { get; } = Enum.GetValues<SupabaseMode>();

    [ObservableProperty] private bool _useSsh;
    [ObservableProperty] private string? _testMessage;
    [ObservableProperty] private bool _testOk;
    [ObservableProperty] private bool _testing;
    [ObservableProperty] private HostKeyPrompt? _hostKeyPrompt;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsServer), nameof(IsSqlite), nameof(IsPostgres))]
    private DatabaseKind _kind;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSshKeyFile), nameof(IsSshPassword), nameof(IsSshAgent))]
    private SshAuth _sshAuthMode;

    public ConnectionEditorViewModel(AppViewModel app, ConnectionConfig config)
    {
        _app = app;
        // A connection counts as new when no open session has its id.
        _isNew = app.Sessions.All(s => s.Id != config.Id);
        // Edits stay on this clone until Save, so the caller's config is untouched if the editor
        // is dismissed.
        _config = config.Clone();
        _kind = Config.Kind;
        _useSsh = Config.Ssh is not null;
        // The SSH tab always has an object to bind to, even when the connection has no tunnel;
        // UseSsh records whether it really had one.
        Config.Ssh ??= new SshConfig { Auth = SshAuth.Key };
        _sshAuthMode = Config.Ssh.Auth;
        // A missing secret becomes an empty string.
        _password = app.Secrets.Get(SecretAccount.DbPassword(Config.Id)) ?? "";
        _sshPassword = app.Secrets.Get(SecretAccount.SshPassword(Config.Id)) ?? "";
        _sshPassphrase = app.Secrets.Get(SecretAccount.SshPassphrase(Config.Id)) ?? "";
        // "Save as connection" on a one-off session hands the password over.
        if (app.DraftPassword is { } pass) { _password = pass; app.DraftPassword = null; }
    }

    /// <summary>Fills the tab from pasted text or the clipboard. False when it is not a URL.</summary>
    public bool ApplyConnectionString(string text)
    {
        var parsed = ConnectionString.Parse(text.Trim());
        // Anything that does not parse returns false, so the caller can treat the text as
        // something else.
        if (parsed is not (var config, var password)) return false;
        if (!SupportedKinds.Contains(config.Kind))
        {
            TestOk = false;
            TestMessage = $"{config.Kind.Title()} connections arrive in a later release.";
            return true;
        }
        // The pasted config keeps this connection's id, a name already typed, and the current SSH
        // settings.
        config.Id = Config.Id;
        config.Name = Config.Name.Length > 0 ? Config.Name : config.DisplayName;
        config.Ssh = Config.Ssh; // a server's own URL never carries SSH settings
        Config = config;
        UseSsh = false;
        // The typed password is replaced only when the pasted text carried one.
        if (password is not null) Password = password;
        TestMessage = null;
        TestOk = false;
        HostKeyPrompt = null;
        return true;
    }

    /// <summary>Config with the tunnel removed when the SSH tab is disabled.</summary>
    private ConnectionConfig Effective()
    {
        var config = Config.Clone();
        // A tunnel survives only if SSH is on and the kind is a server kind; a SQLite config loses
        // it even with SSH on.
        config.Ssh = UseSsh && config.Kind.IsServer() ? config.Ssh : null;
        return config;
    }

    /// <summary>
    /// Returns the first problem found, as a message, or null when the form can be saved. For
    /// SQLite only the file path is checked.
    /// </summary>
    public string? Validation()
    {
        if (Config.Kind == DatabaseKind.Sqlite)
            return Config.FilePath.Length == 0 ? "Choose a database file." : null;
        if (string.IsNullOrWhiteSpace(Config.Host)) return "Enter a host.";
        // The port check is skipped when Extra's "srv" entry is "true"; otherwise port 0 or 70000
        // is rejected.
        if (Config.Extra.GetValueOrDefault("srv") != "true" && Config.Port is < 1 or > 65535)
            return "Enter a database port between 1 and 65535.";
        // SSH fields are checked only while the tunnel is on; a key path is required only for key
        // authentication.
        if (UseSsh)
        {
            if (string.IsNullOrWhiteSpace(Ssh.Host)) return "Enter the SSH host.";
            if (string.IsNullOrWhiteSpace(Ssh.User)) return "Enter the SSH user.";
            if (Ssh.Port is < 1 or > 65535) return "Enter an SSH port between 1 and 65535.";
            if (Ssh.Auth == SshAuth.Key && string.IsNullOrWhiteSpace(Ssh.KeyPath))
                return "Choose an SSH private key.";
        }
        return null;
    }

    /// <summary>Connects through the tunnel and the driver with the form's own values.</summary>
    [RelayCommand]
    public async Task TestAsync()
    {
        // Clears the result of any earlier test before starting.
        _lastTestSsh = false; Testing = true; TestMessage = null; TestOk = false; HostKeyPrompt = null;
        var config = Effective();
        // Typed values, not whatever is already in the keychain, which may well be wrong.
        var secrets = new TransientSecrets(config.Id, Password, SshPassword, SshPassphrase);
        try
        {
            // The connection is disposed when the block ends; it exists only to prove that the
            // values work.
            await using var opened = await ConnectionFactory.OpenAsync(config, secrets, _app.KnownHosts, default);
            TestOk = true;
            TestMessage = "Connected to " + opened.Connection.ServerInfo;
        }
        catch (HostKeyException ex)
        {
            // An unknown host key leaves a prompt that TrustAndTestAsync can accept.
            HostKeyPrompt = new HostKeyPrompt(ex.Host, ex.Port, ex.Fingerprint);
            TestMessage = "Unknown SSH host key " + ex.Fingerprint;
        }
        catch (Exception ex) { TestMessage = ex.Message; }
        finally { Testing = false; }
    }

    /// <summary>Authenticates the SSH tunnel without needing a reachable database.</summary>
    [RelayCommand]
    public async Task TestSshAsync()
    {
        // Marks this as the SSH-only test, so a trusted host key reruns this test.
        _lastTestSsh = true; Testing = true; TestMessage = null; TestOk = false; HostKeyPrompt = null;
        try
        {
            // Throwing inside the try shows the message in TestMessage.
            var ssh = Effective().Ssh ?? throw new InvalidOperationException("Enable the SSH tunnel to test it.");
            // The same argument carries the SSH password for password authentication and the key
            // passphrase for other modes.
            var passphrase = ssh.Auth == SshAuth.Password ? SshPassword : SshPassphrase;
            await SshTunnel.TestAsync(ssh, passphrase, _app.KnownHosts);
            TestOk = true; TestMessage = "SSH authentication succeeded.";
        }
        catch (HostKeyException ex)
        {
            HostKeyPrompt = new HostKeyPrompt(ex.Host, ex.Port, ex.Fingerprint);
            TestMessage = "Unknown SSH host key " + ex.Fingerprint;
        }
        catch (Exception ex) { TestMessage = ex.Message; }
        finally { Testing = false; }
    }

    /// <summary>Records the fingerprint the prompt quoted, then runs the test again.</summary>
    [RelayCommand]
    public async Task TrustAndTestAsync()
    {
        // Without a pending prompt there is no fingerprint to trust.
        if (HostKeyPrompt is not { } prompt) return;
        _app.KnownHosts.Trust(prompt.Host, prompt.Port, prompt.Fingerprint);
        if (_lastTestSsh) await TestSshAsync();
        else await TestAsync();
    }

    /// <summary>Secrets live in the keychain.</summary>
    public void Save()
    {
        var config = Effective();
        // An empty field is stored as null.
        _app.Secrets.Set(SecretAccount.DbPassword(config.Id), Password.Length > 0 ? Password : null);
        _app.Secrets.Set(SecretAccount.SshPassword(config.Id), SshPassword.Length > 0 ? SshPassword : null);
        _app.Secrets.Set(SecretAccount.SshPassphrase(config.Id), SshPassphrase.Length > 0 ? SshPassphrase : null);
        _app.Store.Save(config);
        if (_isNew)
        {
            var session = new SessionViewModel(config, _app);
            _app.Sessions.Add(session);
            _app.SelectedSession = session;
        }
        else
        {
            // First throws if no session has this id, so an existing connection must still have
            // its session.
            var session = _app.Sessions.First(x => x.Id == config.Id);
            session.Config = config;
            session.NotifyConfigChanged();
        }
    }

    /// <summary>Switching kinds resets the port to the new kind's default.</summary>
    partial void OnKindChanged(DatabaseKind value)
    {
        // Supabase settings apply only to Postgres, so other kinds drop them.
        Config.Kind = value;
        if (value != DatabaseKind.Postgres) Config.Supabase = null;
        // The port is reset only when it is 0 or equal to some kind's default, so a custom port
        // survives a kind switch; going from one kind's default port to another kind gives the new
        // kind's default.
        if (Config.Port == 0 || Kinds.Any(k => k.DefaultPort() == Config.Port))
            Config.Port = value.DefaultPort();
        if (value.IsServer() && Config.Host.Length == 0) Config.Host = "localhost";
        // Reassigning runs OnConfigChanged, which finds _kind already matching and raises nothing
        // more for Kind.
        Config = Config.Clone();
    }

    partial void OnConfigChanged(ConnectionConfig value)
    {
        // A config from a pasted string can arrive without SSH, so one is created with the current
        // auth mode.
        value.Ssh ??= new SshConfig { Auth = SshAuthMode };
        // Writing the backing field avoids running OnKindChanged again, which would reset the port
        // and host; the change is raised by hand.
        if (value.Kind != _kind) { _kind = value.Kind; OnPropertyChanged(nameof(Kind)); }
    }

    /// <summary>
    /// Writes the chosen mode into the current config's SSH settings.
    /// </summary>
    partial void OnSshAuthModeChanged(SshAuth value) => Ssh.Auth = value;

    /// <summary>The values already typed, for a test that runs before they are stored.</summary>
    private sealed class TransientSecrets(Guid id, string dbPassword, string sshPassword, string sshPassphrase) : ISecretStore
    {
        /// <summary>
        /// Answers only this connection's three accounts, giving null for empty values and for any
        /// other account.
        /// </summary>
        public string? Get(string account) =>
            account == SecretAccount.DbPassword(id) ? NullIfEmpty(dbPassword) :
            account == SecretAccount.SshPassword(id) ? NullIfEmpty(sshPassword) :
            account == SecretAccount.SshPassphrase(id) ? NullIfEmpty(sshPassphrase) : null;
        /// <summary>
        /// Writes are ignored, so a test never stores anything.
        /// </summary>
        public void Set(string account, string? value) { }

        private static string? NullIfEmpty(string s) => s.Length > 0 ? s : null;
    }
}
