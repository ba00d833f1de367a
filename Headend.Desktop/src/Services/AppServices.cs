using System.IO;
using System.Security.Cryptography;
using Headend.Client;
using Headend.Core.Accounts;
using Headend.Core.Drawing;
using Headend.Core.Jobs;
using Headend.Core.Library;
using Headend.Data;
using Microsoft.EntityFrameworkCore;

namespace Headend.Desktop.Services;

/// <summary>
/// The shared backends. Either talks directly to the database and the local files folder (the
/// default single-user mode), or to a Headend server (server mode) — with a local cache folder for
/// the files, so reading a drawing you just opened still works.
/// </summary>
public sealed class AppServices
{
    public string DataFolder { get; }
    public string DatabasePath { get; }
    public string LocalFilesFolder { get; }

    public ConnectionSettings Connection { get; private set; }
    public IFilesBackend Files { get; private set; }
    public IPartsBackend Parts { get; private set; }
    public IJobsBackend Jobs { get; private set; }
    public ICompanyBackend Company { get; private set; }

    /// <summary>The server connection — null in local mode.</summary>
    public ServerConnection? Server { get; private set; }
    public bool IsServerMode => Server is not null;

    public UserSettings User { get; private set; }
    public CompanyStandards Standards { get; private set; } = new();

    /// <summary>Email → initials, from the server's roster. Local mode falls back to the per-user setting.</summary>
    private Dictionary<string, string> _directory = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The central part library, indexed for lookups.</summary>
    public PartIndex PartIndex { get; private set; } = PartIndex.Empty;

    private AppServices(string dataFolder)
    {
        DataFolder = dataFolder;
        DatabasePath = Path.Combine(dataFolder, "headend.db");
        LocalFilesFolder = Path.Combine(dataFolder, "files");

        User = UserSettings.Load(dataFolder);
        Connection = ConnectionSettings.Load(dataFolder);

        // Starts in local mode, so every backend is set even before any server session is tried.
        UseLocal();
    }

    /// <summary>The member running this, per the operating system — until sign-in says otherwise.</summary>
    public string CurrentUser => Server?.User?.Email ?? Environment.UserName;

    public string CurrentUserName => Server?.User?.Name is { Length: > 0 } n ? n : Environment.UserName;

    /// <summary>Opens a database connection that knows who is signed in.</summary>
    public HeadendDbContext OpenDb()
    {
        var db = HeadendDbContext.OpenSqlite(DatabasePath);
        db.CurrentUser = CurrentUser;
        return db;
    }

    /// <summary>
    /// With no server session the user has full rights; a server user's role limits editing and
    /// planning.
    /// </summary>
    public Role CurrentRole => Server?.User?.Role ?? Role.Admin;
    public bool CanEdit => CurrentRole is Role.Editor or Role.Admin;
    public bool CanPlan => CurrentRole is Role.Planner or Role.Editor or Role.Admin;
    public bool IsAdmin => CurrentRole == Role.Admin;

    private void UseLocal()
    {
        Server = null;
        Files = new FileStore(LocalFilesFolder);
        Parts = new PartLibraryStore(OpenDb);
        Jobs = new JobStore(OpenDb, Environment.UserName);
        Company = new CompanyStore(OpenDb);
    }

    public async Task UseServerAsync(ServerConnection server)
    {
        Server = server;
        var files = new RemoteFilesBackend(server, Path.Combine(DataFolder, "server-cache", "files"));
        Files = files;
        Parts = new RemotePartsBackend(server);
        Jobs = new RemoteJobsBackend(server, files);
        Company = new RemoteCompanyBackend(server);

        // Stores the pinned fingerprint with the address, so the next start resumes against the
        // same server identity.
        Connection = Connection with { Mode = "server", ServerUrl = server.BaseUrl, Fingerprint = server.PinnedFingerprint };
        Connection.Save(DataFolder);
        // Reaching server mode clears the pending sign-in flag that StartAsync may have set.
        NeedsSignIn = false;

        // Standards and the directory are reloaded from the new backend, so nothing from the
        // previous mode lingers.
        await LoadStandardsAndDirectoryAsync();
    }

    public async Task UseLocalAsync()
    {
        // Signs out of the server before its backends are replaced.
        if (Server is not null) await Server.SignOutAsync();
        UseLocal();
        Connection = Connection with { Mode = "local" };
        Connection.Save(DataFolder);
        NeedsSignIn = false;
        await LoadStandardsAndDirectoryAsync();
    }

    public async Task LoadStandardsAndDirectoryAsync()
    {
        // Standards must load before the logo step, since the logo key comes from them.
        Standards = await Company.LoadStandardsAsync();
        // Custom component types follow the standards just loaded, replacing any earlier set.
        ComponentTypes.UseCustom(Standards.CustomItems);
        // An empty logo key means no logo, so no file fetch is attempted.
        if (Standards.LogoKey.Length > 0)
            try { await Files.EnsureLocalAsync(Standards.LogoKey); }
            catch (Exception e) when (e is ServerException or IOException) { /* logo is optional */ }

        // A fresh directory each time, so a roster from a previous server never carries over into
        // local mode.
        _directory = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (Server is not null)
            try
            {
                var people = await Server.GetAsync<List<DirectoryEntry>>("api/directory");
                // A repeated email keeps the last initials given; lookups ignore case.
                foreach (var p in people) _directory[p.Email] = p.Initials;
            }
            catch (ServerException) { /* keep the local fallback */ }
    }

    private sealed record DirectoryEntry(string Email, string Name, string Initials);

    /// <summary>
    /// Roster initials win when present and non-empty; otherwise the per-user setting decides,
    /// given the current user.
    /// </summary>
    public string InitialsOf(string userName)
        => _directory.TryGetValue(userName, out var i) && i.Length > 0
            ? i
            : User.InitialsOf(userName, CurrentUser);

    public async Task SaveStandardsAsync(CompanyStandards standards)
    {
        await Company.SaveStandardsAsync(standards);
        // Keeps a copy, so later changes to the caller's object don't alter the stored standards.
        Standards = standards.Clone();
        ComponentTypes.UseCustom(Standards.CustomItems);
    }

    public void SaveUser(UserSettings user)
    {
        user.Save(DataFolder);
        // Saved to disk first; the in-memory settings only change if the save didn't throw.
        User = user;
    }

    /// <summary>Called when the part library changes, so open jobs and editors can refresh.</summary>
    public event Action? PartsChanged;

    public void UpdatePartIndex(IEnumerable<Part> parts)
    {
        // The index is rebuilt whole and swapped in before listeners are told.
        PartIndex = new PartIndex(parts);
        PartsChanged?.Invoke();
    }

    /// <summary>True when there is server config but nobody has signed in this session.</summary>
    public bool NeedsSignIn { get; set; }

    /// <summary>
    /// Opens the right backends. Server config: try to resume the session — then go to sign-in if we
    /// can't. Otherwise the local files.
    /// </summary>
    public static async Task<AppServices> StartAsync()
    {
        // HEADEND_DATA overrides the default folder under local application data.
        var folder = Environment.GetEnvironmentVariable("HEADEND_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HeadendData");
        var services = new AppServices(folder);

        // The local database is migrated in both modes, because local mode always opens it.
        await using (var db = services.OpenDb())
            await db.Database.MigrateAsync();

        if (services.Connection.Mode == "server" && services.Connection.ServerUrl.Length > 0)
        {
            var conn = new ServerConnection(services.Connection.ServerUrl, folder, null,
                                            pinnedFingerprint: services.Connection.Fingerprint);
            try
            {
                // A resumed session that still needs two-factor setup or a password change is not
                // used; the user goes to sign-in.
                if (await conn.ResumeAsync() && !conn.MustSetUpTwoFactor && !conn.MustChangePassword)
                {
                    await services.UseServerAsync(conn);
                    return services;
                }
            }
            catch (Exception e) when (e is ServerException or UntrustedServerException) { /* fall through to sign-in — or offline */ }
            // Also reached when the server can't be contacted; the local backends stay active.
            services.NeedsSignIn = true;
        }

        await services.LoadStandardsAndDirectoryAsync();
        return services;
    }
}

public sealed record ConnectionSettings(string Mode, string ServerUrl, string Fingerprint = "")
{
    private static string PathIn(string folder) => Path.Combine(folder, "connection.json");

    public static ConnectionSettings Load(string folder)
    {
        try
        {
            var p = PathIn(folder);
            if (File.Exists(p))
                return System.Text.Json.JsonSerializer.Deserialize<ConnectionSettings>(File.ReadAllText(p)) ?? new("local", "", "");
        }
        catch { /* default below */ }
        return new("local", "", "");
    }

    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(PathIn(folder), System.Text.Json.JsonSerializer.Serialize(this));
    }
}

/// <summary>
/// When Headend crashes there is otherwise nothing to send anyone: the dialog closes, and the
/// cause is lost. We write a file into the data folder — which is close to where people already
/// look, and is what an IT department or a bug report can use.
/// </summary>
public static class CrashLog
{
    /// <summary>
    /// Must resolve the same folder as StartAsync, so logs sit inside the data folder.
    /// </summary>
    public static string Folder
        => Path.Combine(Environment.GetEnvironmentVariable("HEADEND_DATA")
                        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HeadendData"),
                        "logs");

    /// <summary>Records the failure and returns the file's path — for the message shown to the user.</summary>
    public static string Write(Exception ex, string where)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Names are to the second; two crashes in one second write to the same file, and the
            // later one overwrites the earlier.
            var path = Path.Combine(Folder, $"error-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            var version = typeof(CrashLog).Assembly.GetName().Version;
            File.WriteAllText(path,
                $"Headend {version}\n{DateTime.Now}\nWhere: {where}\n\n{ex}");
            return path;
        }
        catch { return ""; /* a crash while recording a crash is not worth dying over */ }
    }
}
