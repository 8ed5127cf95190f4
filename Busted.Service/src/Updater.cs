/*
 * Runs in the background, fetching a JSON update manifest and installing the release it names if
 * that release is newer than the installed one and the manifest carries a valid Ed25519 signature
 * over its version, digest and size. ExecuteAsync clears the update folder, waits three minutes,
 * then calls Check every six hours until the service stops. Check downloads the installer into
 * that folder, keeps it only if its length and SHA-256 match the signed values, and starts it with
 * setup-install without waiting for it. Verify rebuilds the signed text from the manifest fields,
 * so changing any of them breaks the signature.
 */
using System.Formats.Asn1;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Busted.Service;

/// <summary>
/// Every six hours, asks the update server what version should be installed. If its signed manifest names
/// a newer one, it downloads the installer, checks its size and digest, and runs its setup-install.
/// </summary>
public sealed class Updater(BackendConfig config, ILogger<Updater> log) : BackgroundService
{
    public const string ManifestUrl = "https://updates.example/download/windows/manifest.json";
    /// <summary>
    /// 400 × 1024 × 1024 = 419,430,400 bytes; a manifest declaring more is dropped before any file
    /// is created.
    /// </summary>
    private const long MaxSize = 400L * 1024 * 1024;
    internal static string UpdateDir => Path.Combine(Store.Dir, "update");

    // Ed25519 public keys whose manifest signatures are accepted.
    public static readonly string[] PublicKeys = ["RHr+Xv3pPLA4/JwU+GQsS8ymJvOG1+HVZFfgtjUM7gM="];

    // The exact text the server signs.
    public static string SignedText(string version, string sha256, long size) =>
        $"busted-windows-update\n{version}\n{sha256}\n{size}\n";

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // Runs before the UpdateUrl test, so leftovers are removed even when updates are turned
        // off.
        Clean();
        if (string.IsNullOrEmpty(config.UpdateUrl)) return;
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(3), stop);
            using var every = new PeriodicTimer(TimeSpan.FromHours(6));
            // The first check runs right after the delay; later ones run on each timer tick.
            do
            {
                Clean();
                // The filter lets cancellation reach the outer catch and end the loop; any other
                // failure is logged and the next tick tries again.
                try { await Check(config.UpdateUrl, stop); }
                catch (Exception error) when (error is not OperationCanceledException) { log.LogWarning("Update check failed: {Error}", error.Message); }
            } while (await every.WaitForNextTickAsync(stop));
        }
        catch (OperationCanceledException) { }
    }

    private static void Clean()
    {
        // A locked or protected file leaves the folder in place rather than stopping the service.
        try { if (Directory.Exists(UpdateDir)) Directory.Delete(UpdateDir, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public async Task Check(string manifestUrl, CancellationToken stop)
    {
        // The ten-minute timeout covers the manifest request and the installer request separately.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        var manifest = await http.GetStringAsync(manifestUrl, stop);
        var node = JsonNode.Parse(manifest);
        // Missing fields become "" or 0, which fail the version parse or the size range check
        // further down.
        string version = node?["version"]?.GetValue<string>() ?? "";
        string url = node?["url"]?.GetValue<string>() ?? "";
        // Lowercased so it matches Convert.ToHexStringLower below; the server must also sign the
        // lowercase form, since Verify receives this value.
        string digest = (node?["sha256"]?.GetValue<string>() ?? "").ToLowerInvariant();
        long size = node?["size"]?.GetValue<long>() ?? 0;
        string signature = node?["signature"]?.GetValue<string>() ?? "";
        // Components compare numerically: 1.10.0 is newer than 1.9.2; equal, older or unparsable
        // versions return silently.
        if (!Version.TryParse(version, out var remote) || !Version.TryParse(Installer.Version, out var installed) || remote <= installed)
            return;
        if (!Verify(version, digest, size, signature)) { log.LogWarning("Update {Version} refused: its signature isn't Busted's", version); return; }

        var source = new Uri(new Uri(manifestUrl), url);
        if (source.Scheme != Uri.UriSchemeHttps && source.Host != new Uri(manifestUrl).Host) return;
        if (size <= 0 || size > MaxSize) return;

        Directory.CreateDirectory(UpdateDir);
        string installer = Path.Combine(UpdateDir, $"Busted-{remote}.exe");
        await using (var output = File.Create(installer))
        await using (var stream = await http.GetStreamAsync(source, stop))
        {
            byte[] buffer = new byte[65536];
            long copied = 0;
            int read;
            while ((read = await stream.ReadAsync(buffer, stop)) > 0)
            {
                copied += read;
                // Stops once the stream passes the signed size; the chunk that crosses the limit
                // is not written.
                if (copied > size) break;
                await output.WriteAsync(buffer.AsMemory(0, read), stop);
            }
        }
        string actual;
        await using (var check = File.OpenRead(installer))
            actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(check, stop));
        // Both checks must pass; a mismatched file is deleted so it cannot be run.
        if (new FileInfo(installer).Length != size || actual != digest)
        {
            log.LogWarning("Update {Version} refused: the download doesn't match", version);
            File.Delete(installer);
            return;
        }

        log.LogInformation("Updating Busted {From} to {To}", Installer.Version, version);
        var start = new System.Diagnostics.ProcessStartInfo(installer, "setup-install") { UseShellExecute = false, CreateNoWindow = true };
        // Not awaited; Dispose only releases the process handle, and ?. covers a null return from
        // Start.
        System.Diagnostics.Process.Start(start)?.Dispose();
    }

    // The manifest's signature: any of our keys, the same text on both sides.
    public static bool Verify(string version, string sha256, long size, string signature)
    {
        byte[] signatureBytes;
        try { signatureBytes = Convert.FromBase64String(signature); } catch (FormatException) { return false; }
        // Ed25519 signatures are exactly 64 bytes.
        if (signatureBytes.Length != 64) return false;
        byte[] text = Encoding.UTF8.GetBytes(SignedText(version, sha256, size));
        foreach (var encodedKey in PublicKeys)
        {
            byte[] publicKey;
            try { publicKey = Convert.FromBase64String(encodedKey); } catch (FormatException) { continue; }
            // Keys that are malformed or not 32 raw bytes are skipped, not treated as errors.
            if (publicKey.Length != 32) continue;
            // A fresh signer per key, since BlockUpdate accumulates state.
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(text, 0, text.Length);
            if (verifier.VerifySignature(signatureBytes)) return true;
        }
        return false;
    }
}
