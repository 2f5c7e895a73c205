/*
 * Runs PatchPublisher.Publish through races and retry-ordering cases and reports each outcome to
 * the Check callback as a named boolean. Run builds throwaway client trees with MakeFixture and
 * writes two fresh RSA keys as PEM files. For each publish that must fail, it compares the
 * destination before and after using Snapshot. The scenarios run in a fixed order and reuse the
 * "held-first" destination, so the lower-retry and wrong-key checks depend on releases 10 and 11
 * already being committed there.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RalriRix;

internal static class PublisherConcurrencyTests
{
    /// <summary>
    /// Root is the source client tree to publish, and Destination is the publication directory it
    /// is published into.
    /// </summary>
    private sealed record Fixture(string Root, string Destination);

    /// <summary>
    /// Both directories sit side by side under home/name, and the destination is left uncreated.
    /// The two source files have fixed, distinct contents, so their hashes and object names are
    /// stable and differ from each other.
    /// </summary>
    private static Fixture MakeFixture(string home, string name)
    {
        var root = Path.Combine(home, name, "client");
        var destination = Path.Combine(home, name, "publication");
        Directory.CreateDirectory(Path.Combine(root, "Effect"));
        File.WriteAllBytes(Path.Combine(root, "GodsWar.exe"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(root, "Effect", "a.gwo"), [4, 5, 6]);
        return new Fixture(root, destination);
    }

    /// <summary>
    /// Turns a thrown exception into a return value, so a check can test its type directly. A null
    /// result means the action completed.
    /// </summary>
    private static Exception? Failure(Action action)
    {
        try { action(); return null; }
        catch (Exception error) { return error; }
    }

    /// <summary>
    /// Records length, last-write ticks and content hash for every file, keyed by a forward-slash
    /// relative path. Ordinal sorting makes SequenceEqual compare two snapshots entry by entry, so
    /// any added, removed, rewritten or re-timestamped file shows up as a difference.
    /// </summary>
    private static SortedDictionary<string, string> Snapshot(string destination)
    {
        var result = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var path in Directory.EnumerateFiles(destination, "*", SearchOption.AllDirectories))
        {
            var key = Path.GetRelativePath(destination, path).Replace('\\', '/');
            // The lease file is left out so that only publication content is compared.
            if (key == ".publish.lock") continue;
            var info = new FileInfo(path);
            result.Add(key, $"{info.Length}:{info.LastWriteTimeUtc.Ticks}:{PatchService.FileHash(path)}");
        }
        return result;
    }

    /// <summary>
    /// Checks the RSA-SHA256 PKCS#1 signature over the decoded payload before deserializing it. A
    /// Release value is therefore trusted only when the manifest was signed by the given key.
    /// </summary>
    private static PatchManifest ReadManifest(string destination, RSA key)
    {
        var envelope = JsonSerializer.Deserialize<SignedPatch>(
            File.ReadAllBytes(Path.Combine(destination, "manifest.json")), PatchService.Json)
            ?? throw new InvalidDataException("Missing publication envelope.");
        var payload = Convert.FromBase64String(envelope.Payload);
        if (!key.VerifyData(payload, Convert.FromBase64String(envelope.Signature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Publisher test received an invalid signature.");
        return JsonSerializer.Deserialize<PatchManifest>(payload, PatchService.Json)
            ?? throw new InvalidDataException("Missing publication manifest.");
    }

    /// <summary>
    /// Builds a manifest for the two fixture files with their current hashes and lengths. Signing
    /// it lets the test play a second writer producing a valid release.
    /// </summary>
    private static PatchManifest FixtureManifest(Fixture fixture, long release)
    {
        var files = new List<PatchFile>();
        foreach (var relative in new[]{"GodsWar.exe","Effect/a.gwo"})
        {
            var path = Path.Combine(fixture.Root, relative);
            files.Add(new PatchFile(relative, PatchService.FileHash(path), new FileInfo(path).Length));
        }
        return new PatchManifest(1, release, "publisher-test-" + release, files);
    }

    public static async Task Run(string home, Action<string, bool> Check)
    {
        home = Path.Combine(home, "publisher-concurrency");
        Directory.CreateDirectory(home);
        using var key = RSA.Create(2048);
        using var wrongKey = RSA.Create(2048);
        var privatePath = Path.Combine(home, "signing.pem");
        var wrongPrivatePath = Path.Combine(home, "wrong-signing.pem");
        File.WriteAllText(privatePath, key.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(wrongPrivatePath, wrongKey.ExportPkcs8PrivateKeyPem());

        var held = MakeFixture(home, "held-first");
        using var entered = new ManualResetEventSlim();
        using var resume = new ManualResetEventSlim();
        // The trailing callback is the held precommit point. It signals entered, then blocks until
        // resume is set. The 9-second limit makes the first publish throw instead of hanging if
        // the test never releases it.
        var first = Task.Run(() => PatchPublisher.Publish(held.Root, held.Destination, privatePath, 10, "first", () =>
        {
            entered.Set();
            if (!resume.Wait(TimeSpan.FromSeconds(9))) throw new TimeoutException("Publisher test release gate timed out.");
        }));
        // Declared outside the try so the finally block can still await the competitor after a
        // failed check.
        Task<Exception?>? second = null;
        try
        {
            Check("publisher first reaches held precommit callback", entered.Wait(TimeSpan.FromSeconds(5)));
            Check("publisher holds a persistent destination lease",
                File.Exists(Path.Combine(held.Destination, ".publish.lock")));
            var before = Snapshot(held.Destination);
            second = Task.Run(() => Failure(() =>
                PatchPublisher.Publish(held.Root, held.Destination, privatePath, 11, "competitor")));
            // The 5-second bound makes a competitor that waits on the lease, rather than failing
            // fast, surface as a TimeoutException.
            var competing = await second.WaitAsync(TimeSpan.FromSeconds(5));
            Check("concurrent publisher fails while the first still owns its lease",
                competing is IOException && !first.IsCompleted);
            Check("rejected concurrent publisher changes no publication file",
                before.SequenceEqual(Snapshot(held.Destination)));
        }
        finally
        {
            // Releasing the gate in finally lets the first publisher commit even when a check
            // above throws. Awaiting both tasks keeps them from outliving the test.
            resume.Set();
            try
            {
                await first.WaitAsync(TimeSpan.FromSeconds(9));
            }
            finally
            {
                if (second != null) await second.WaitAsync(TimeSpan.FromSeconds(9));
            }
        }
        Check("first publisher commits its signed release after unblocking",
            ReadManifest(held.Destination, key).Release == 10 &&
            File.Exists(Path.Combine(held.Destination, "releases", "10.json")));

        // Release 11 is above the committed 10, so this publish is expected to succeed once the
        // lease is free.
        PatchPublisher.Publish(held.Root, held.Destination, privatePath, 11, "higher-retry");
        Check("higher retry succeeds after the first publisher releases the lease",
            ReadManifest(held.Destination, key).Release == 11);
        // This is the baseline for the two rejected publishes that follow. Each must leave every
        // file, including its timestamp, unchanged.
        var current = Snapshot(held.Destination);
        Check("lower retry cannot roll back a newer publication",
            Failure(() => PatchPublisher.Publish(held.Root, held.Destination, privatePath, 10, "lower-retry")) is IOException);
        Check("lower retry preserves current publication and release archives",
            current.SequenceEqual(Snapshot(held.Destination)));
        Check("publisher rejects a different signing key for an existing feed",
            Failure(() => PatchPublisher.Publish(held.Root, held.Destination, wrongPrivatePath, 12, "wrong-key")) is IOException);
        Check("wrong signing key changes no object, archive or current manifest",
            current.SequenceEqual(Snapshot(held.Destination)));
        Check("wrong signing key creates no new release archive",
            !File.Exists(Path.Combine(held.Destination, "releases", "12.json")));

        var late = MakeFixture(home, "legacy-writer-race");
        PatchPublisher.Publish(late.Root, late.Destination, privatePath, 20, "initial");
        // The release 20 archive bytes are saved so the test can prove the later failed publish
        // did not rewrite them.
        var newerArchive = File.ReadAllBytes(Path.Combine(late.Destination, "releases", "20.json"));
        // Signed with the feed's real key, so release 22 is a valid higher publication and not a
        // forgery the publisher could ignore.
        var higherEnvelope = PatchPublisher.Sign(FixtureManifest(late, 22), key);
        var stale = Failure(() => PatchPublisher.Publish(late.Root, late.Destination, privatePath, 21,
            "stale-after-copy", () =>
            {
                // Simulates the legacy writer's small critical section
                // landing while publication is still copying immutable objects.
                PatchService.Atomic(Path.Combine(late.Destination, "releases", "22.json"), higherEnvelope);
                PatchService.Atomic(Path.Combine(late.Destination, "manifest.json"), higherEnvelope);
            }));
        Check("publisher rechecks release monotonicity after object copying",
            stale is IOException);
        Check("late legacy writer's valid higher manifest stays current",
            ReadManifest(late.Destination, key).Release == 22 &&
            File.ReadAllBytes(Path.Combine(late.Destination, "manifest.json")).SequenceEqual(higherEnvelope));
        Check("stale late publisher creates no lower release archive",
            !File.Exists(Path.Combine(late.Destination, "releases", "21.json")));
        Check("late recheck preserves previous and winning immutable archives",
            File.ReadAllBytes(Path.Combine(late.Destination, "releases", "20.json")).SequenceEqual(newerArchive) &&
            File.ReadAllBytes(Path.Combine(late.Destination, "releases", "22.json")).SequenceEqual(higherEnvelope));

        var reused = MakeFixture(home, "object-reuse");
        // The objects directory is pre-seeded with a file named after the a.gwo hash plus ".tmp".
        // A publisher that reused that name as its own temporary would overwrite or delete it.
        var objects = Path.Combine(reused.Destination, "objects");
        Directory.CreateDirectory(objects);
        var hash = PatchService.FileHash(Path.Combine(reused.Root, "Effect", "a.gwo"));
        var objectPath = Path.Combine(objects, hash);
        var oldShared = objectPath + ".tmp";
        var oldSharedBytes = new byte[]{91,92,93,94};
        File.WriteAllBytes(oldShared, oldSharedBytes);
        PatchPublisher.Publish(reused.Root, reused.Destination, privatePath, 1, "first-objects");
        Check("publisher preserves an unrelated old shared blob temporary",
            File.ReadAllBytes(oldShared).SequenceEqual(oldSharedBytes));
        Check("publisher creates the verified object without using the old shared temporary",
            PatchService.FileHash(objectPath) == hash);
        // Backdating the object makes reuse observable. Any rewrite during the next publish would
        // move its write time away from this fixed value.
        File.SetLastWriteTimeUtc(objectPath, new DateTime(2020,1,2,3,4,5,DateTimeKind.Utc));
        var objectWriteTime = File.GetLastWriteTimeUtc(objectPath);
        var beforeReuse = File.ReadAllBytes(objectPath);
        PatchPublisher.Publish(reused.Root, reused.Destination, privatePath, 2, "reuse-objects");
        Check("higher publication reuses valid object bytes and write time",
            File.ReadAllBytes(objectPath).SequenceEqual(beforeReuse) &&
            File.GetLastWriteTimeUtc(objectPath) == objectWriteTime);
        // Three entries fit one object per fixture file plus the preserved foreign temporary, with
        // no leftover temporaries from either publish.
        Check("higher publication preserves unrelated temporary and cleans only owned temporaries",
            File.ReadAllBytes(oldShared).SequenceEqual(oldSharedBytes) &&
            Directory.GetFiles(objects).Length == 3);

        // Opening with FileShare.None fails if another handle still holds the file open in a
        // conflicting way. Success, together with a zero length, shows the lease file remains as
        // an empty, released marker. The using declaration keeps the handle open until Run
        // returns.
        using var lockFile = new FileStream(Path.Combine(reused.Destination, ".publish.lock"),
            FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        Check("publisher leaves its lease file present and unlocked after completion",
            lockFile.Length == 0);
    }
}
