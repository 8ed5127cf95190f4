using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Busted.Core;

// Failures raised while fetching and accepting a threat list update.
public sealed class ListUpdateException : Exception
{
    public ListUpdateException(string code) : base(code) => Code = code;
    public string Code { get; }
}

// Checks a downloaded threat list and its certificate before either is saved.
public static class ListVerifier
{
    public const string Format = "potl-1";

    public const int MaxSize = 8 * 1024 * 1024;

    // A larger change in entry count than this looks like a bad release, not news.
    public const double MaxChange = 0.05;

    public static ListManifest Manifest(byte[] manifest, byte[] signature, IEnumerable<byte[]> publicKeys)
    {
        // An unreadable signature fails the same way as a wrong one, so callers see a single code.
        var sig = SignatureBytes(signature) ?? throw new ListUpdateException("bad_signature");
        var anyValid = publicKeys.Any(key =>
        {
            // Keys of any length but 32 bytes are skipped rather than raising, so one bad key
            // cannot block the others.
            if (key.Length != 32)
            {
                return false;
            }

            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
            verifier.BlockUpdate(manifest, 0, manifest.Length);
            return verifier.VerifySignature(sig);
        });
        if (!anyValid)
        {
            throw new ListUpdateException("bad_signature");
        }

        // The manifest is parsed only after its signature is checked, so unsigned bytes are never
        // read as JSON.
        try
        {
            using var doc = JsonDocument.Parse(manifest);
            var root = doc.RootElement;
            var builtAt = root.GetProperty("built_at").GetString();
            string minApp = null;
            if (root.TryGetProperty("min_app", out var minEl) && minEl.ValueKind == JsonValueKind.String)
            {
                minApp = minEl.GetString();
            }
            var m = new ListManifest(
                root.GetProperty("format").GetString(),
                root.GetProperty("version").GetInt32(),
                DateTimeOffset.Parse(builtAt, CultureInfo.InvariantCulture),
                root.GetProperty("count").GetInt32(),
                root.GetProperty("size").GetInt32(),
                root.GetProperty("sha256").GetString(),
                root.GetProperty("url").GetString(),
                minApp);

            if (m.Format != Format)
            {
                throw new ListUpdateException("wrong_format");
            }
            return m;
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new ListUpdateException("unreadable_manifest");
        }
    }

    private static readonly (string Domain, Tier Tier)[] BuiltInEntries =
    [
        ("mask.icloud.com", Tier.RelaySignal),
        ("mask-h2.icloud.com", Tier.RelaySignal),
    ];

    // The list must be the one the certificate signs, newer than what is in
    // use, small, and consistent with the numbers the certificate promised.
    public static DomainList List(byte[] data, ListManifest manifest, int? currentVersion, int? currentCount)
    {
        // An equal version is refused too, so the same list cannot be accepted twice.
        if (currentVersion is { } current && manifest.Version <= current)
        {
            throw new ListUpdateException("not_newer");
        }

        // The size limit is checked before hashing, so an oversized download is refused without
        // being hashed.
        if (data.Length > MaxSize)
        {
            throw new ListUpdateException("too_big");
        }

        if (data.Length != manifest.Size)
        {
            throw new ListUpdateException("size_mismatch");
        }

        // The manifest's hash is compared without regard to case.
        if (Convert.ToHexStringLower(SHA256.HashData(data)) != manifest.Sha256.ToLowerInvariant())
        {
            throw new ListUpdateException("hash_mismatch");
        }

        DomainList list;
        try
        {
            list = new DomainList(data);
        }
        catch (DomainListException)
        {
            throw new ListUpdateException("unreadable_list");
        }

        // A count that disagrees with the signed manifest is reported as an unreadable list, not a
        // separate code.
        if (list.Count != manifest.Count)
        {
            throw new ListUpdateException("unreadable_list");
        }

        // What this tool reports about iCloud Private Relay must not change
        // because a list was fetched: the list must hold the built-in entries
        // at their tier.
        foreach (var (domain, tier) in BuiltInEntries)
        {
            var m = list.Match(domain);
            if (m is null || m.Tier != tier)
            {
                throw new ListUpdateException("missing_built_in_entries");
            }
        }

        // No check is made when there is no current list or it is empty; from 1000 entries, 1051
        // fails, being 5.1 percent.
        if (currentCount is { } old && old > 0 && Math.Abs(list.Count - old) / (double)old > MaxChange)
        {
            throw new ListUpdateException("changed_too_much");
        }

        return list;
    }

    // The 64 raw bytes of an Ed25519 signature, whether the file holds them or
    // the base64 text `openssl base64` produced.
    internal static byte[] SignatureBytes(byte[] data)
    {
        // A 64-byte file is taken as raw, even if it happens to be valid base64 text.
        if (data.Length == 64)
        {
            return data;
        }

        try
        {
            var raw = Convert.FromBase64String(Encoding.UTF8.GetString(data).Trim());
            // Decoded text is accepted only if it yields exactly 64 bytes.
            return raw.Length == 64 ? raw : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
