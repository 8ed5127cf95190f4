/*
 * Holds the signed manifest fields that ListVerifier.Manifest parses and ListVerifier.List checks
 * each downloaded list against.
 */
namespace Busted.Core;

public sealed record ListManifest(
    string Format,
    int Version,
    DateTimeOffset BuiltAt,
    int Count,
    int Size,
    string Sha256,
    string Url,
    string MinApp);
