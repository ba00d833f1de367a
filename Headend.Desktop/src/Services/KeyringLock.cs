using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Headend.Desktop.Services;

/// <summary>Encrypts local secrets so a copy of the data folder can't be read on another machine. The key
/// lives in the OS keyring: the Keychain on macOS, the Secret Service elsewhere (GNOME Keyring / KWallet).
/// Nothing inside the app could decrypt them — without the OS keychain the only answer is to sign in again.</summary>
public static class KeyringLock
{
    /// <summary>
    /// Label shared by both keyrings; on macOS it is also the service name the lookup searches by.
    /// </summary>
    private const string Service = "Headend sign-in key";

    /// <summary>Returns the data encrypted, or null when the OS keyring can't be reached.</summary>
    public static byte[]? Protect(byte[] data)
    {
        var key = Key(create: true); if (key is null) return null;
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16]; var cipher = new byte[data.Length];
        using (var aes = new AesGcm(key, 16)) aes.Encrypt(nonce, data, cipher, tag);
        // Layout is nonce (12) + tag (16) + ciphertext, so a 5-byte secret becomes 33 bytes;
        // Unprotect slices at these same offsets.
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[]? Unprotect(byte[] raw)
    {
        // Shorter than nonce plus tag can't hold a message; an exact 28 bytes decrypts to an empty
        // array.
        if (raw.Length < 12 + 16) return null;
        // Reading never makes a key: a fresh one could not open anything already stored, so the
        // answer is to sign in again.
        var key = Key(create: false); if (key is null) return null;
        var plain = new byte[raw.Length - 28];
        try
        {
            using var aes = new AesGcm(key, 16);
            // A wrong key or altered bytes make the tag check throw, which turns into null rather
            // than an exception.
            aes.Decrypt(raw.AsSpan(0, 12), raw.AsSpan(28), raw.AsSpan(12, 16), plain);
            return plain;
        }
        catch (CryptographicException) { return null; }
    }

    /// <summary>
    /// Cached for the process once found or made, so the keyring tool runs at most a few times per
    /// run.
    /// </summary>
    private static byte[]? _key;

    private static byte[]? Key(bool create)
    {
        if (_key != null) return _key;
        var stored = Lookup();
        // A stored value that isn't valid base64 is ignored and, when creating, replaced by a new
        // key.
        if (stored is not null) try { return _key = Convert.FromBase64String(stored.Trim()); } catch (FormatException) { }
        if (!create) return null;
        var fresh = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // The key is used only if reading it back returns exactly what was written; otherwise
        // null, so nothing gets encrypted under a key that could be lost.
        return Store(fresh) && Lookup()?.Trim() == fresh ? _key = Convert.FromBase64String(fresh) : null;
    }

    private static string? Lookup() => OperatingSystem.IsMacOS()
        ? Run("security", null, "find-generic-password", "-a", "headend", "-s", Service, "-w")
        : Run("secret-tool", null, "lookup", "app", "headend", "kind", "sign-in-key");

    private static bool Store(string secret) => OperatingSystem.IsMacOS()
        ? Run("security", null, "add-generic-password", "-U", "-a", "headend", "-s", Service, "-w", secret) != null
        : Run("secret-tool", secret, "store", "--label=Headend sign-in key", "app", "headend", "kind", "sign-in-key") != null;

    private static string? Run(string file, string? input, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = input != null, UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi); if (p == null) return null;
            // Closing input marks the end of the secret so the tool can finish.
            if (input != null) { p.StandardInput.Write(input); p.StandardInput.Close(); }
            // Output is read while waiting so a full pipe can't stall the child, and a child that
            // never closes its output can't block past the wait.
            var outputTask = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            // A tool still running after 15 seconds is killed and counted as a failure.
            if (!p.WaitForExit(15000)) { try { p.Kill(); } catch (InvalidOperationException) { } return null; }
            var output = outputTask.Result;
            return p.ExitCode == 0 ? output : null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { return null; }
    }
}
