using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Headend.Desktop.Services;

/// <summary>In-app updates through Velopack. When HEADEND_UPDATES is set (a folder, or an http(s):// URL for a
/// web feed) it is the only feed. Otherwise the order is this machine's server's /updates/ when it is set to
/// use a server → the public mirror → the office release folder.</summary>
public sealed class Updater
{
    /// <summary>The office release folder, chased last. A fixed path, never the build machine's home.</summary>
    public const string DefaultSource = "E:\\Design Program\\releases";

    private readonly Func<ConnectionSettings> connection;
    public Updater(Func<ConnectionSettings> connection) { this.connection = connection; }

    private UpdateManager? _manager;
    private UpdateInfo? _pending;

    // The public mirror; it has no pinned fingerprint, so its certificate must pass normal validation.
    public const string PublicUpdates = "https://updates.example/updates/";

    /// <summary>
    /// Installation state doesn't depend on the feed, so the office folder path is used just to
    /// ask.
    /// </summary>
    public bool IsInstalled => new UpdateManager(DefaultSource).IsInstalled;

    private IEnumerable<UpdateManager> Sources()
    {
        var env = Environment.GetEnvironmentVariable("HEADEND_UPDATES");
        if (!string.IsNullOrEmpty(env))
        {
            // Only a value starting with "http" is treated as a web feed; anything else is taken
            // as a folder.
            yield return env.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? new UpdateManager(new SimpleWebSource(env.TrimEnd('/') + "/", new PinnedDownloader(connection().Fingerprint), 30))
                : new UpdateManager(env);
            // The override is the only feed: no server, mirror or office folder is tried.
            yield break;
        }

        var conn = connection();

        // When this machine is set to use a server, that server is where its releases live.
        if (conn.Mode == "server" && conn.ServerUrl.Length > 0)
            yield return new UpdateManager(new SimpleWebSource(
                conn.ServerUrl.TrimEnd('/') + "/updates/",
                new PinnedDownloader(conn.Fingerprint), 30));

        // Then the public mirror, so a site release reaches anyone who can't see the work network.
        yield return new UpdateManager(new SimpleWebSource(PublicUpdates, new PinnedDownloader(""), 30));

        // Kept last so the work network's own release folder is always still chased.
        if (Directory.Exists(DefaultSource))
            yield return new UpdateManager(DefaultSource);
    }

    /// <summary>Checks the feeds in order and downloads a newer release from the first one that offers it.
    /// Returns the version waiting to apply, or null when this machine is already current or no feed can
    /// be reached.</summary>
    public async Task<string?> CheckAndDownloadAsync()
    {
        // A copy that wasn't installed by Velopack, such as a development run, never updates.
        if (!IsInstalled) return null;
        foreach (var mgr in Sources())
        {
            try
            {
                var found = await mgr.CheckForUpdatesAsync();
                // A feed with nothing newer stops the search when a download is already waiting;
                // without one, the next feed is asked.
                if (found == null) { if (_pending != null) return _pending.TargetFullRelease.Version.ToString(); continue; }
                // A release is only downloaded when it is newer than the one waiting, and the
                // manager that fetched it is remembered because it has to apply it.
                if (_pending == null || found.TargetFullRelease.Version > _pending.TargetFullRelease.Version)
                {
                    await mgr.DownloadUpdatesAsync(found);
                    _pending = found; _manager = mgr;
                }
                return _pending.TargetFullRelease.Version.ToString();
            }
            catch { /* this feed is down — try the next one */ }
        }
        return _pending?.TargetFullRelease.Version.ToString();
    }

    /// <summary>Applies the pending update and relaunches. Does nothing if no update has been downloaded.</summary>
    public void RestartToUpdate()
    {
        if (_pending == null || _manager == null) return;
        _manager.WaitExitThenApplyUpdates(_pending.TargetFullRelease, silent: false, restart: true);
        // The apply step waits for this process to exit, so it is killed straight away instead of
        // closing normally.
        Process.GetCurrentProcess().Kill();
    }

    private sealed class PinnedDownloader : HttpClientFileDownloader
    {
        private readonly string fingerprint;
        public PinnedDownloader(string fingerprint) { this.fingerprint = fingerprint; }

        protected override HttpClientHandler CreateHttpClientHandler()
        {
            var handler = base.CreateHttpClientHandler();
            handler.ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
            {
                // A certificate that passes normal validation is accepted whatever the
                // fingerprint.
                if (errors == System.Net.Security.SslPolicyErrors.None) return true;
                if (cert == null || fingerprint.Length == 0) return false;             // never trust a bare error
                // Format is colon-separated hex of the SHA-256 hash, e.g. "AB:01:…"; case is
                // ignored in the comparison.
                var hash = string.Join(":", cert.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256).Select(b => b.ToString("X2")));
                return string.Equals(hash, fingerprint, StringComparison.OrdinalIgnoreCase);
            };
            return handler;
        }
    }
}
