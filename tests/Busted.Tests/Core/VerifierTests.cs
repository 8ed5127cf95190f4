using System.Security.Cryptography;
using System.Text;
using Busted.Core;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Busted.Tests.Core;

public class VerifierTests
{
    /// <summary>
    /// Every accepted list must keep these names with these tiers.
    /// </summary>
    static readonly (string, Tier)[] BuiltIn = [("mask.icloud.com", Tier.RelaySignal), ("mask-h2.icloud.com", Tier.RelaySignal)];

    static (byte[] Public, Ed25519PrivateKeyParameters Private) Keys()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        return (((Ed25519PublicKeyParameters)pair.Public).GetEncoded(), (Ed25519PrivateKeyParameters)pair.Private);
    }

    static byte[] Sign(byte[] text, Ed25519PrivateKeyParameters key)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(text, 0, text.Length);
        return signer.GenerateSignature();
    }

    /// <summary>
    /// Convert.ToHexString gives upper-case hex, so the hash check must not depend on case.
    /// </summary>
    static ListManifest ManifestFor(byte[] data, int count, int version = 5) => new(ListVerifier.Format, version,
        DateTimeOffset.UnixEpoch, count, data.Length, Convert.ToHexString(SHA256.HashData(data)), "list.bin", null!);

    [Fact]
    public void AManifestSignedByAKnownKeyIsAcceptedAndOthersRefused()
    {
        var (pub, priv) = Keys();
        var text = Encoding.UTF8.GetBytes("""{"format":"potl-1","version":7,"built_at":"2026-01-02T03:04:05Z","count":3,"size":100,"sha256":"ab","url":"u"}""");
        // The 31-byte key can't be an Ed25519 key and is passed over. The signature is given as
        // base64 text here and as raw bytes below, so both forms are read.
        var m = ListVerifier.Manifest(text, Encoding.UTF8.GetBytes(Convert.ToBase64String(Sign(text, priv))), [new byte[31], pub]);
        Assert.Equal((7, 3, 100, (string?)null), (m.Version, m.Count, m.Size, (string?)m.MinApp));

        var bad = Sign(text, priv);
        bad[0] ^= 1;
        Assert.Equal("bad_signature", Assert.Throws<ListUpdateException>(() => ListVerifier.Manifest(text, bad, [pub])).Code);
        var wrong = Encoding.UTF8.GetBytes("""{"format":"potl-2"}""");
        // The signature is good, so the refusal comes from the unknown format.
        Assert.Equal("unreadable_manifest", Assert.Throws<ListUpdateException>(() => ListVerifier.Manifest(wrong, Sign(wrong, priv), [pub])).Code);
    }

    [Fact]
    public void AListIsAcceptedOnlyWhenItKeepsEveryPromise()
    {
        var data = Potl.Write([.. BuiltIn, ("site.example", Tier.Roastable)]);
        // The last two arguments are the current list's version and count.
        Assert.Equal(3, ListVerifier.List(data, ManifestFor(data, 3), 4, 3).Count);

        string Refusal(byte[] d, ListManifest m, int? version = 4, int? count = 3) =>
            Assert.Throws<ListUpdateException>(() => ListVerifier.List(d, m, version, count)).Code;
        // A version equal to the one held is not newer.
        Assert.Equal("not_newer", Refusal(data, ManifestFor(data, 3), version: 5));
        Assert.Equal("too_big", Refusal(new byte[ListVerifier.MaxSize + 1], ManifestFor(data, 3)));
        Assert.Equal("size_mismatch", Refusal(data[..^1], ManifestFor(data, 3)));
        Assert.Equal("hash_mismatch", Refusal(data, ManifestFor(data, 3) with { Sha256 = new string('0', 64) }));
        var garbage = new byte[40];
        Assert.Equal("unreadable_list", Refusal(garbage, ManifestFor(garbage, 3)));
        // The manifest promises 4 entries but the list holds 3.
        Assert.Equal("unreadable_list", Refusal(data, ManifestFor(data, 4)));
        var without = Potl.Write(("mask.icloud.com", Tier.RelaySignal), ("mask-h2.icloud.com", Tier.Roastable), ("a.example", Tier.Roastable));
        // mask-h2.icloud.com is present but with another tier, which counts as missing.
        Assert.Equal("missing_built_in_entries", Refusal(without, ManifestFor(without, 3)));
        // Going from 100 entries to 3 is refused.
        Assert.Equal("changed_too_much", Refusal(data, ManifestFor(data, 3), count: 100));
    }
}
