using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Headend.Data.Api;
using Headend.Data;

namespace Headend.Client;

/// <summary>
/// The server presented a certificate that isn't trusted yet. <see cref="Fingerprint"/> is
/// the one the user would have to accept to connect.
/// </summary>
public sealed class UntrustedServerException(string fingerprint)
    : Exception("This server's security certificate isn't trusted yet.")
{
    /// <summary>
    /// Colon-separated uppercase hex pairs of the SHA-256 certificate hash, in the form
    /// PinnedFingerprint is compared against.
    /// </summary>
    public string Fingerprint { get; } = fingerprint;
}

/// <summary>
/// A request failed, with a message the user can read.
/// </summary>
public sealed class ServerException(string message, HttpStatusCode status) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
}

/// <summary>
/// One user's line to one Headend server.
/// </summary>
public sealed class ServerConnection : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _sessionFile;
    private string? _access, _refresh;
    private DateTimeOffset _accessExpires;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public ServerConnection(string baseUrl, string dataFolder, HttpMessageHandler? handler = null,
        string? pinnedFingerprint = null)
    {
        // Trimmed so the session file's stored address and the base URI each have exactly one
        // slash.
        BaseUrl = baseUrl.TrimEnd('/');
        PinnedFingerprint = pinnedFingerprint ?? "";
        // A caller can supply its own handler, so sockets are shared across everything
        // talking to a server. Without one the connection builds a handler of its own.
        _http = handler is null ? new HttpClient(CreateHandler()) : new HttpClient(handler, disposeHandler: false);
        _http.BaseAddress = new Uri(BaseUrl + "/");
        _http.Timeout = TimeSpan.FromMinutes(5);    // uploads of large files

        // One file per data folder. The server address is stored inside it, so a session saved for
        // another server is ignored.
        _sessionFile = Path.Combine(dataFolder, "server-session.bin");
    }

    public string BaseUrl { get; }

    /// <summary>
    /// The certificate fingerprint the user has accepted for this server. Empty until one's
    /// been accepted; see <see cref="LastUntrustedFingerprint"/> for discovering it.
    /// </summary>
    public string PinnedFingerprint { get; set; }

    /// <summary>
    /// The fingerprint of the last certificate refused with no pin to explain it — so the
    /// caller can surface it to the user instead of failing with a bare error.
    /// </summary>
    public string? LastUntrustedFingerprint { get; private set; }

    /// <summary>
    /// Accepts a certificate the operating system is happy with, or one whose SHA‑256
    /// fingerprint matches <see cref="PinnedFingerprint"/> (compared case‑insensitively).
    /// Anything else is refused and its fingerprint remembered.
    /// </summary>
    public bool ValidateCertificate(X509Certificate? cert, SslPolicyErrors errors)
    {
        // A pin is consulted only when the system finds fault, so a system-trusted certificate
        // passes even if it differs from the pin.
        if (errors == SslPolicyErrors.None) return true;
        if (cert == null) return false;
        using var leaf = new X509Certificate2(cert);
        var fingerprint = string.Join(":", leaf.GetCertHash(HashAlgorithmName.SHA256).Select(b => b.ToString("X2")));
        if (PinnedFingerprint.Length > 0 && string.Equals(fingerprint, PinnedFingerprint, StringComparison.OrdinalIgnoreCase))
            return true;
        // Kept so the next HttpRequestException can be turned into an UntrustedServerException
        // carrying this value.
        LastUntrustedFingerprint = fingerprint;
        return false;
    }

    /// <summary>
    /// The handler the connection would have used on its own — exposed so a caller that
    /// manages its own can build it the same way.
    /// </summary>
    public HttpMessageHandler CreateHandler() =>
        new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, errors) => ValidateCertificate(cert, errors) },
            // Hold connections for five minutes so a back-and-forth reuses one instead of
            // paying a TLS handshake per request.
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        };

    public static string DeviceName { get; set; } = Environment.MachineName;

    public UserInfo? User { get; private set; }
    public bool MustSetUpTwoFactor { get; private set; }
    public bool MustChangePassword { get; private set; }
    /// <summary>
    /// Turn this product's own records into JSON and back — the same options
    /// <see cref="ApiJson"/> uses, so an object keeps its shape on either side of the wire.
    /// </summary>
    public static JsonSerializerOptions Json => ApiJson.Options;

    /// <summary>The current access token, renewed first if it's near expiry — for requests
    /// this connection can't make itself.</summary>
    public async Task<string?> AccessTokenAsync()
    {
        await EnsureFreshAsync();
        return _access;
    }

    /// <summary>True only when this connection's signed in and holds a user record.</summary>
    public bool IsSignedIn => User != null && _access != null;

    /// <summary>
    /// How the refresh token is sealed on disk where DPAPI isn't available. Without it the
    /// session isn't saved and the next start has to sign in again.
    /// </summary>
    public static Func<byte[], byte[]>? Protect { get; set; }

    public static Func<byte[], byte[]>? Unprotect { get; set; }

    private void SaveRefresh(string token)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_sessionFile)!);
            // The base URL is sealed alongside the token, so LoadRefresh can reject a token that
            // belongs to a different server.
            var raw = Encoding.UTF8.GetBytes(BaseUrl + "\n" + token);
            var sealed_ = OperatingSystem.IsWindows() ? ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser)
                : Protect?.Invoke(raw);
            if (sealed_ == null)
            {
                // Without OS protection a plaintext token on disk is a liability, not a
                // fallback — stay signed out next launch rather than persist it.
                if (File.Exists(_sessionFile)) File.Delete(_sessionFile);
                return;
            }
            File.WriteAllBytes(_sessionFile, sealed_);
        }
        catch { /* losing this just means signing in again next time */ }
    }

    private string? LoadRefresh()
    {
        try
        {
            if (!File.Exists(_sessionFile)) return null;
            var bytes = File.ReadAllBytes(_sessionFile);
            var raw = OperatingSystem.IsWindows() ? ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser)
                : Unprotect?.Invoke(bytes);
            if (raw == null) return null;
            var parts = Encoding.UTF8.GetString(raw).Split('\n', 2);
            // Split at the first newline only, so a newline inside the token stays part of it.
            return parts.Length == 2 && parts[0] == BaseUrl ? parts[1] : null;
        }
        catch { return null; }
    }

    public void Dispose() => _http.Dispose();

    // ── Auth ────────────────────────────────────────────────────────────

    public async Task<ServerInfo> InfoAsync(CancellationToken ct = default)
    {
        HttpResponseMessage r;
        // Anonymous call; used to surface a certificate problem before any sign-in.
        try { r = await _http.GetAsync("api/health", ct); }
        catch (HttpRequestException) when (LastUntrustedFingerprint is { } fp) { LastUntrustedFingerprint = null; throw new UntrustedServerException(fp); }
        catch (HttpRequestException ex) { throw new ServerException("Can't reach the Headend server (" + ex.Message + ").", 0); }
        await ThrowIfError(r);
        return (await r.Content.ReadFromJsonAsync<ServerInfo>(Json, ct))!;
    }

    /// <summary>
    /// First-run: create the first admin and get signed in. Anonymous
    /// until then; the server refuses once any user exists.
    /// </summary>
    public async Task SetupAsync(SetupRequest req, CancellationToken ct = default)
        => await ThrowIfError(await _http.PostAsJsonAsync("api/auth/setup", req, Json, ct));

    /// <summary>
    /// Returns false when the account needs an email code too — call again
    /// with the code.
    /// </summary>
    public async Task<bool> SignInAsync(string email, string password, string code,
        CancellationToken ct = default)
    {
        var r = await _http.PostAsJsonAsync("api/auth/signin",
            new SignInRequest(email, password, code, DeviceName), Json, ct);
        await ThrowIfError(r);

        var body = await r.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(body);
        // A code request comes back as a success status, so the body has to be inspected before it
        // is read as a SignInResult.
        if (doc.RootElement.TryGetProperty("needsCode", out var needs) && needs.GetBoolean())
            return false;

        Accept(JsonSerializer.Deserialize<SignInResult>(body, Json)!);
        return true;
    }

    /// <summary>
    /// Start this connection from a saved refresh token — no password, no
    /// 2FA. False when there's no usable session (expired, revoked, or
    /// nothing saved), so the caller shows the sign-in screen instead.
    /// </summary>
    public async Task<bool> ResumeAsync(CancellationToken ct = default)
    {
        var saved = LoadRefresh();
        if (saved == null) return false;
        // The saved token must be in place first, because RefreshAsync sends whatever _refresh
        // holds.
        _refresh = saved;
        // A server that can't be reached (status 0) keeps the saved session for a later try and
        // reaches the caller as its ServerException.
        try { await RefreshAsync(ct); return true; }
        catch (ServerException ex) when (ex.Status != 0) { ForgetSession(); return false; }
    }

    public Task<TwoFactorStart> StartTwoFactorAsync(CancellationToken ct = default)
        => PostAsync<TwoFactorStart>("api/me/2fa/start", null, ct);

    public async Task ConfirmTwoFactorAsync(string code, CancellationToken ct = default)
    {
        // A fresh session comes back with the confirmation.
        Accept(await PostAsync<SignInResult>("api/me/2fa/confirm", new CodeRequest(code), ct));
    }

    public async Task ChangePasswordAsync(string current, string next, CancellationToken ct = default)
    {
        await PostAsync("api/me/password", new ChangePasswordRequest(current, next), ct);
        // Set only after the server accepted the change; a failure throws first and leaves the
        // flag as it was.
        MustChangePassword = false;
    }

    public async Task SignOutAsync()
    {
        if (_refresh != null)
        {
            try { await _http.PostAsJsonAsync("api/auth/signout", new RefreshRequest(_refresh), Json); }
            catch { }   // signed out locally either way
        }
        // Runs even when the server call fails, so the local token and session file are always
        // dropped.
        ForgetSession();
    }

    private void ForgetSession()
    {
        _access = null;
        _refresh = null;
        User = null;
        // A missing file is not an error for File.Delete; other failures are ignored so sign-out
        // still completes.
        try { File.Delete(_sessionFile); } catch { }
    }

    private void Accept(SignInResult r)
    {
        _access = r.AccessToken;
        // Each refresh returns a new refresh token, which replaces the old one in memory and on
        // disk.
        _refresh = r.RefreshToken;
        _accessExpires = r.AccessExpires;
        User = r.User;
        MustSetUpTwoFactor = r.MustSetUpTwoFactor;
        MustChangePassword = r.MustChangePassword;
        SaveRefresh(r.RefreshToken);
    }

    private async Task RefreshAsync(CancellationToken ct = default)
    {
        // Sending an empty token when none is held lets the server refuse it, which surfaces as a
        // ServerException.
        HttpResponseMessage r;
        try { r = await _http.PostAsJsonAsync("api/auth/refresh", new RefreshRequest(_refresh ?? ""), Json, ct); }
        catch (HttpRequestException) when (LastUntrustedFingerprint is { } fp) { LastUntrustedFingerprint = null; throw new UntrustedServerException(fp); }
        catch (HttpRequestException ex) { throw new ServerException("Can't reach the Headend server (" + ex.Message + ").", 0); }
        await ThrowIfError(r);
        Accept((await r.Content.ReadFromJsonAsync<SignInResult>(Json, ct))!);
    }

    /// <summary>
    /// Renews the access token well before it expires, and only one request at a
    /// time does it: a page's worth of queries in flight at once would otherwise
    /// each try to refresh, and all but the first would find their refresh token
    /// already spent.
    /// </summary>
    private async Task EnsureFreshAsync(CancellationToken ct = default)
    {
        if (_refresh == null)
            throw new ServerException("Not signed in.", HttpStatusCode.Unauthorized);
        // One minute of margin: a token that expires while a request is in transit would come back
        // as 401.
        if (_access != null && _accessExpires > DateTimeOffset.UtcNow.AddMinutes(1))
            return;

        await _refreshGate.WaitAsync(ct);
        try
        {
            // Another request may have renewed while this one waited.
            if (_access == null || _accessExpires <= DateTimeOffset.UtcNow.AddMinutes(1))
                await RefreshAsync(ct);
        }
        finally { _refreshGate.Release(); }
    }

    // ── Requests ────────────────────────────────────────────────────────

    public async Task<T> GetAsync<T>(string path, CancellationToken ct = default)
        => await ReadAsync<T>(await SendAsync(() => new(HttpMethod.Get, path), ct), ct);

    public async Task<T> PostAsync<T>(string path, object? body, CancellationToken ct = default)
        => await ReadAsync<T>(await SendAsync(() => JsonRequest(HttpMethod.Post, path, body), ct), ct);

    public async Task PostAsync(string path, object? body, CancellationToken ct = default)
        => await ThrowIfError(await SendAsync(() => JsonRequest(HttpMethod.Post, path, body), ct));

    public async Task<T> PutAsync<T>(string path, object body, CancellationToken ct = default)
        => await ReadAsync<T>(await SendAsync(() => JsonRequest(HttpMethod.Put, path, body), ct), ct);

    public async Task PutAsync(string path, object body, CancellationToken ct = default)
        => await ThrowIfError(await SendAsync(() => JsonRequest(HttpMethod.Put, path, body), ct));

    public async Task DeleteAsync(string path, CancellationToken ct = default)
        => await ThrowIfError(await SendAsync(() => new HttpRequestMessage(HttpMethod.Delete, path), ct));

    public async Task<T> DeleteAsync<T>(string path, CancellationToken ct = default)
        => await ReadAsync<T>(await SendAsync(() => new HttpRequestMessage(HttpMethod.Delete, path), ct), ct);

    /// <summary>Uploads a local file's bytes; returns the store key the server gave it.</summary>
    public async Task<string> UploadAsync(string filePath, CancellationToken ct = default)
    {
        var r = await SendAsync(() =>
        {
            var form = new MultipartFormDataContent();
            // Opened inside the factory, so the retry after a 401 gets a fresh stream instead of
            // one already read to the end.
            var content = new StreamContent(File.OpenRead(filePath));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(content, "file", Path.GetFileName(filePath));
            return new HttpRequestMessage(HttpMethod.Post, "api/files") { Content = form };
        }, ct);
        await ThrowIfError(r);
        using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct));
        return doc.RootElement.GetProperty("key").GetString()!;
    }

    public async Task PutRawAsync(string path, string filePath, CancellationToken ct = default)
        => await ThrowIfError(await SendAsync(() =>
        {
            var content = new StreamContent(File.OpenRead(filePath));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            return new HttpRequestMessage(HttpMethod.Put, path) { Content = content };
        }, ct));

    /// <summary>Streams a file from the server straight to disk, so a large one never
    /// sits in memory whole.</summary>
    public async Task DownloadAsync(string key, string toPath, CancellationToken ct = default)
    {
        var r = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get,
            "api/files/" + Uri.EscapeDataString(key)), ct);
        await ThrowIfError(r);
        Directory.CreateDirectory(Path.GetDirectoryName(toPath)!);
        // Into a partial file and only then into place, so a transfer dropped
        // partway can never look like a whole one from then on.
        var tmp = toPath + ".part";
        await using (var file = File.Create(tmp))
            await r.Content.CopyToAsync(file, ct);
        // overwrite replaces any earlier copy. A failure before this line leaves only the .part
        // file behind.
        File.Move(tmp, toPath, overwrite: true);
    }

    // ── Plumbing ────────────────────────────────────────────────────────

    private static HttpRequestMessage JsonRequest(HttpMethod m, string path, object? body)
        => new(m, path)
        {
            Content = body == null ? null : JsonContent.Create(body, body.GetType(), options: Json),
        };

    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> make, CancellationToken ct)
    {
        await EnsureFreshAsync(ct);

        async Task<HttpResponseMessage> Once()
        {
            // Each attempt builds its own message, because a request that has been sent can't be
            // sent again.
            using var req = make();
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _access);
            try { return await _http.SendAsync(req, ct); }
            catch (HttpRequestException) when (LastUntrustedFingerprint is { } fp) { LastUntrustedFingerprint = null; throw new UntrustedServerException(fp); }
            catch (HttpRequestException ex) { throw new ServerException("Can't reach the Headend server (" + ex.Message + "). Check your internet connection.", 0); }
        }

        var r = await Once();
        // Only 401 triggers a retry. Every other status goes back to the caller, which checks it.
        if (r.StatusCode != HttpStatusCode.Unauthorized) return r;

        // The token went out of date between renewing and arriving — refresh once, retry once.
        _access = null;
        await EnsureFreshAsync(ct);
        using var again = make();
        again.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _access);
        // The second attempt is returned as it is, so a repeated 401 reaches the caller's error
        // check rather than looping.
        return await _http.SendAsync(again, ct);
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage r, CancellationToken ct)
    {
        await ThrowIfError(r);
        return await r.Content.ReadFromJsonAsync<T>(Json, ct);
    }

    private static async Task ThrowIfError(HttpResponseMessage r)
    {
        if (r.IsSuccessStatusCode) return;
        // The server's own message or detail, if present, overrides these defaults.
        var message = (int)r.StatusCode switch
        {
            403 => "Your account isn't allowed to do that.",
            429 => "Too many tries. Wait a minute and try again.",
            _ => $"The server said: {(int)r.StatusCode} {r.ReasonPhrase}",
        };
        try
        {
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            // A message field takes priority over detail, and an empty detail keeps the
            // status-based text.
            if (doc.RootElement.TryGetProperty("message", out var m)) message = m.GetString() ?? message;
            else if (doc.RootElement.TryGetProperty("detail", out var d) && d.GetString() is { Length: > 0 } detail) message = detail;
        }
        catch { }
        // A conflict gets its own exception, so callers can tell it apart.
        if (r.StatusCode == HttpStatusCode.Conflict) throw new ConflictException(message);
        throw new ServerException(message, r.StatusCode);
    }
}
