using System.Security.Cryptography;
using System.Text;

namespace Headend.Core.Accounts;

/// <summary>
/// Time-based one-time passwords, done properly and small enough to own: a Base32 secret,
/// the six-digit code every authenticator app expects, and the
/// <c>otpauth://</c> link that turns a secret into a QR code to scan.
///
/// Used for the second step of sign-in, and — the point of it — for admin resets: a
/// manager who has lost their phone still hands an admin a code that proves it's really
/// them, instead of an admin setting a password out loud.
///
/// The clock does the work, so the app server keeps no record of who was asked for what
/// and there's no reset code to travel over a channel that can be read.
/// </summary>
public static class Totp
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// 20 bytes is 160 bits, matching the SHA-1 block key size used for the HMAC; it encodes as 32
    /// Base32 characters.
    /// </summary>
    public static string NewSecret() => Base32(RandomNumberGenerator.GetBytes(20));

    /// <summary>What authenticator apps open when the QR code is scanned.</summary>
    public static string SetupUri(string secret, string account, string issuer = "Headend") =>
        $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(account)}" +
        $"?secret={secret}&issuer={Uri.EscapeDataString(issuer)}&digits=6&period=30";

    public static string Code(string secret, DateTimeOffset at)
    {
        // Counts 30-second steps since the Unix epoch; the period must match period=30 in the
        // setup link.
        long step = at.ToUnixTimeSeconds() / 30;
        return Code(FromBase32(secret), step);
    }

    /// <summary>Accepts the current half-minute and the one either side of it, for clock drift.</summary>
    public static bool Verify(string secret, string code, DateTimeOffset now)
    {
        // Spaces and dashes that users type are dropped, and a null code becomes empty and fails
        // the length check.
        code = new string(code?.Where(char.IsDigit).ToArray() ?? []);
        if (code.Length != 6 || secret.Length == 0) return false;

        byte[] key = FromBase32(secret);
        long step = now.ToUnixTimeSeconds() / 30;
        // Three windows cover the previous, current and next step, accepting codes up to about 30
        // seconds off.
        for (int drift = -1; drift <= 1; drift++)
            if (CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(Code(key, step + drift)), Encoding.ASCII.GetBytes(code)))
                return true;
        return false;
    }

    // ── internals ─────────────────────────────────────────────────────────────

    private static string Code(byte[] key, long counter)
    {
        byte[] message = BitConverter.GetBytes(counter);
        // The counter must be hashed big-endian, so it is reversed on little-endian machines.
        if (BitConverter.IsLittleEndian) Array.Reverse(message);
        byte[] hash = HMACSHA1.HashData(key, message);

        // Dynamic truncation: the low four bits of the last byte choose where 4 bytes are read; at
        // most 15 + 3, inside the 20-byte hash.
        int offset = hash[^1] & 0x0F;
        // Masking the top bit keeps the value a non-negative 31-bit integer.
        int value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16)
                  | (hash[offset + 2] << 8) | hash[offset + 3];
        // Zero-padded, so a value of 42 becomes "000042".
        return (value % 1_000_000).ToString("D6");
    }

    /// <summary>RFC 4648 Base32, unpadded — what authenticator secrets are written in.</summary>
    public static string Base32(byte[] data)
    {
        StringBuilder sb = new();
        int buffer = 0, bits = 0;
        foreach (byte b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5) { sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
        }
        // Leftover bits are padded on the right with zeros to make a final character; for example,
        // 20 bytes give 160 bits, exactly 32 characters with no leftover.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    public static byte[] FromBase32(string s)
    {
        // Padding, case and spaces from copied secrets are tolerated; any other stray character
        // throws.
        string clean = s.Trim().TrimEnd('=').ToUpperInvariant().Replace(" ", "");
        List<byte> bytes = [];
        int buffer = 0, bits = 0;
        foreach (char c in clean)
        {
            int v = Alphabet.IndexOf(c);
            if (v < 0) throw new FormatException("Not a valid secret.");
            buffer = (buffer << 5) | v;
            bits += 5;
            // Trailing bits that do not fill a whole byte are dropped, which reverses the padding
            // added by Base32.
            if (bits >= 8) { bytes.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        return [.. bytes];
    }
}
