/*
 * Converts licence payloads to signed, copy-pasteable keys and back. Sign serializes the payload
 * to JSON, signs those bytes with ECDSA over SHA-256 in fixed 64-byte form, appends the signature
 * and Base32-encodes the result in dash-separated groups. Verify reverses this: it decodes, splits
 * off the last 64 bytes, checks them against the given SubjectPublicKeyInfo key, and only then
 * parses the JSON. Format, cryptographic and JSON errors all yield null rather than an exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WellaRio.License;

/// <summary>Creates and verifies licence keys (ECDSA P-256 signed).</summary>
public static class LicenseKey
{
    /// <summary>Product code embedded in every key; keys for other products are rejected.</summary>
    public const string ProductCode = "AS-ORACLE-RECOVERY-STUDIO";

    /// <summary>Maximum number of devices one Enterprise licence can be used on.</summary>
    public const int MaxEnterpriseMachines = 5;

    private const int SignatureBytes = 64;   // raw P-256 r||s

    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>Verifies a key and returns its payload; <c>null</c> for anything wrong or forged.</summary>
    public static LicensePayload? Verify(string key, ReadOnlySpan<byte> publicKeySpki)
    {
        if (string.IsNullOrWhiteSpace(key) || key.Length > 8000) return null;

        byte[] blob;
        try { blob = FromBase32(key); }
        catch (FormatException) { return null; }
        // Rejects blobs of 66 bytes or fewer, so at least three payload bytes precede the
        // signature.
        if (blob.Length <= SignatureBytes + 2) return null;

        var payloadBytes = blob[..^SignatureBytes];
        var signature = blob.AsSpan()[^SignatureBytes..];

        using var ecdsa = ECDsa.Create();
        try { ecdsa.ImportSubjectPublicKeyInfo(publicKeySpki, out _); }
        catch (CryptographicException) { return null; }

        // The signature covers the exact JSON bytes, so nothing is deserialized until it checks
        // out.
        if (!ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            return null;

        try
        {
            var payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes, Json);
            // A correctly signed payload with another version or product is still refused.
            return payload is { Version: 1, Product: ProductCode } ? payload : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Signs a payload and returns the formatted key.</summary>
    public static string Sign(LicensePayload payload, ECDsa privateKey)
    {
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        var signature = privateKey.SignData(payloadBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return ToLicenseKeyGroups(payloadBytes.Concat(signature).ToArray());
    }

    // --- formatting: Base32 (RFC 4648) for copy-paste safety, grouped in 8s ---

    private static string ToLicenseKeyGroups(byte[] bytes)
    {
        var base32 = ToBase32(bytes);
        // The last group may be short: 13 characters give (13+7)/8 = 2 groups, "8 chars-5 chars".
        return string.Join("-", Enumerable.Range(0, (base32.Length + 7) / 8).Select(i => base32.Substring(i * 8, Math.Min(8, base32.Length - i * 8))));
    }

    private static string ToBase32(byte[] bytes)
    {
        const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var sb = new StringBuilder((bytes.Length * 8 + 4) / 5);
        uint buffer = 0; int count = 0;
        foreach (var b in bytes)
        {
            buffer = (buffer << 8) | b; count += 8;
            // Emits 5-bit chunks from the top of the buffer. The mask below keeps only the
            // leftover bits, so the buffer never exceeds 12 bits.
            while (count >= 5) { sb.Append(Letters[(int)(buffer >> (count - 5)) & 31]); count -= 5; }
            buffer &= (1u << count) - 1;
        }
        // Leftover bits are padded with zeros on the right. No '=' padding is written.
        if (count > 0) sb.Append(Letters[(int)(buffer << (5 - count)) & 31]);
        return sb.ToString();
    }

    private static byte[] FromBase32(string text)
    {
        const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var cleaned = new StringBuilder(text.Length);
        foreach (var c in text.ToUpperInvariant())
        {
            // Lowercase input is accepted because it was upper-cased. Dashes, whitespace and '='
            // are skipped.
            if (char.IsWhiteSpace(c) || c is '-' or '=') continue;
            if (Letters.IndexOf(c) < 0) throw new FormatException("Invalid character");
            cleaned.Append(c);
        }
        var output = new List<byte>(cleaned.Length * 5 / 8);
        uint buffer = 0; int count = 0;
        foreach (var c in cleaned.ToString())
        {
            buffer = (buffer << 5) | (uint)Letters.IndexOf(c); count += 5;
            // Trailing bits short of a byte are dropped, which discards the zero padding from
            // ToBase32.
            if (count >= 8) { output.Add((byte)(buffer >> (count - 8))); count -= 8; }
            buffer &= (1u << count) - 1;
        }
        return output.ToArray();
    }
}
