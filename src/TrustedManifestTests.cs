using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalriRix;

/// <summary>
/// The trusted file list comes only from a stored signed listing that still matches installed.json.
/// </summary>
internal static class TrustedManifestTests
{
    public static async Task Run(string home, Action<string, bool> Check)
    {
        string root = Path.Combine(home, "trusted-manifest");
        Directory.CreateDirectory(root);
        using RSA key = RSA.Create(2048);
        var channel = new PatchChannel("http://127.0.0.1:8766/manifest.json", key.ExportSubjectPublicKeyInfoPem(), 10, 1, false);
        byte[] game = [4, 5, 6];
        var files = new List<PatchFile> { new("GodsWar.exe", ClientServices.Hash(game), game.Length) };
        using var patch = new PatchService(root, channel, new Feed(PatchPublisher.Sign(new PatchManifest(1, 10, "trusted", files), key), game), () => false);
        await patch.Install(await patch.Check());
        Check("trusted files after a signed install are exactly the signed files", patch.TrustedInstalledFiles()?.SequenceEqual(files) == true);

        string trusted = Path.Combine(root, ".galnolio-update/trusted-manifest.json"), installed = Path.Combine(root, ".galnolio-update/installed.json");
        File.Move(trusted, trusted + ".saved");
        Reject("installed record without its signed listing is refused", () => patch.TrustedInstalledFiles());
        File.Move(trusted + ".saved", trusted);
        // The record now names another version than the signed listing it was committed with.
        var record = JsonSerializer.Deserialize<InstalledPatch>(File.ReadAllBytes(installed), PatchService.Json)!;
        File.WriteAllBytes(installed, JsonSerializer.SerializeToUtf8Bytes(record with { Version = "edited" }, PatchService.Json));
        Reject("signed listing that no longer matches installed.json is refused", () => patch.TrustedInstalledFiles());

        void Reject(string name, Action action)
        {
            try { action(); } catch (Exception e) when (e is IOException or InvalidDataException) { Check(name, true); return; }
            throw new IOException(name + ": expected rejection");
        }
    }

    private sealed class Feed(byte[] envelope, byte[] game) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(request.RequestUri!.AbsolutePath.EndsWith("manifest.json") ? envelope : game) });
    }
}
