/*
 * Derives a six-digit login code from a Base32 secret and a Unix time: the decoded secret keys
 * HMAC-SHA256 over the 30-second step count plus a fixed ASCII domain string, and four hash bytes
 * become the code. Any exception yields a placeholder.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace CyriNia;

internal static class Totp
{
    private const string Domain = "TELDARIA-it/login";

    // ---------------------------------------------------------------------
    // Token
    // ---------------------------------------------------------------------
    internal static string Code(string secret, long unixSeconds)
    {
        try
        {
            var key = Base32(secret);
            var counter = BitConverter.GetBytes(unixSeconds / 30);
            // The step count is hashed big-endian, so times 59 and 60 give steps 1 and 2.
            if (BitConverter.IsLittleEndian) Array.Reverse(counter);
            var domain = Encoding.ASCII.GetBytes(Domain);
            var msg = new byte[counter.Length + domain.Length];
            Buffer.BlockCopy(counter, 0, msg, 0, counter.Length);
            Buffer.BlockCopy(domain, 0, msg, counter.Length, domain.Length);
            using var hmac = new HMACSHA256(key);
            var hash = hmac.ComputeHash(msg);
            // The last byte's low nibble picks an offset from 0 to 15, so o+3 stays inside the
            // 32-byte hash.
            var o = hash[^1] & 0x0F;
            // Masking the top byte with 0x7F keeps bin non-negative.
            var bin = ((hash[o] & 0x7F) << 24)
                    | ((hash[o + 1] & 0xFF) << 16)
                    | ((hash[o + 2] & 0xFF) << 8)
                    | (hash[o + 3] & 0xFF);
            // D6 keeps leading zeros, so 30618 becomes 030618.
            return (bin % 1000000).ToString("D6");
        }
        catch
        {
            return "??????";
        }
    }

    private static byte[] Base32(string s)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        s = s.TrimEnd('=').ToUpperInvariant();
        int bits = 0, buffer = 0;
        var bytes = new List<byte>();
        foreach (var c in s)
        {
            var val = alphabet.IndexOf(c);
            // Spaces and other characters outside the alphabet are skipped, and leftover bits
            // under eight are dropped.
            if (val < 0) continue;
            buffer = (buffer << 5) | val;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)((buffer >> bits) & 0xFF));
            }
        }
        return bytes.ToArray();
    }
}
