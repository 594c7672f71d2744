// Stand-in for the VPN service's HTTP API: RFC 6238 one-time codes (HMAC-SHA1, 30 s steps,
// 6 digits) over base32 secrets, as authenticator apps use them.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace VpnApiStub;

public static class Totp
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string NewSecret()
    {
        var bytes = RandomNumberGenerator.GetBytes(20);
        var sb = new StringBuilder();
        for (var bit = 0; bit < bytes.Length * 8; bit += 5)
        {
            var value = 0;
            for (var i = 0; i < 5; i++)
            {
                var b = bit + i;
                value = (value << 1) | (b < bytes.Length * 8 ? (bytes[b / 8] >> (7 - b % 8)) & 1 : 0);
            }

            sb.Append(Alphabet[value]);
        }

        return sb.ToString();
    }

    public static string Code(string secret, DateTimeOffset time)
    {
        Span<byte> counter = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, time.ToUnixTimeSeconds() / 30);
        var hash = HMACSHA1.HashData(Decode(secret), counter);
        var offset = hash[^1] & 0x0F;
        var number = (BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7FFFFFFF) % 1_000_000;
        return number.ToString("D6");
    }

    /// <summary>The current step and one on either side, for clock drift.</summary>
    public static bool Verify(string secret, string? code)
    {
        var now = DateTimeOffset.UtcNow;
        return !string.IsNullOrWhiteSpace(code)
               && new[] { -30, 0, 30 }.Any(s => Code(secret, now.AddSeconds(s)) == code.Trim());
    }

    private static byte[] Decode(string secret)
    {
        var bits = new List<int>();
        foreach (var c in secret.TrimEnd('=').ToUpperInvariant())
        {
            var value = Alphabet.IndexOf(c);
            for (var i = 4; i >= 0; i--)
                bits.Add((value >> i) & 1);
        }

        var bytes = new byte[bits.Count / 8];
        for (var i = 0; i < bytes.Length * 8; i++)
            bytes[i / 8] |= (byte)(bits[i] << (7 - i % 8));
        return bytes;
    }
}
