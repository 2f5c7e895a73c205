/*
 * Builds signed patch fixtures on disk and runs lifecycle and tampering scenarios against
 * PatchService's Play verification, reporting each outcome through a caller-supplied check
 * callback. SeedFixture writes the play files, signs a manifest over their on-disk hashes, stores
 * a matching installed record, and returns a channel holding the same key's public half. Run keeps
 * one play lease while it verifies, then alters files, the journal, the installed record or the
 * trusted manifest, and expects each change to be rejected. RunStandalone runs everything in a
 * fresh directory and writes a JSON report.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RalriRix;

/// <summary>
/// Offline adversarial and lifecycle fixtures.
/// </summary>
internal static class CriticalPlayTests
{
    /// <summary>
    /// Each entry's hash and length come from the bytes actually on disk, and the manifest is
    /// signed with key while the returned channel carries that key's public PEM, so verification
    /// passes until something is altered.
    /// </summary>
    internal static PatchChannel SeedFixture(string root, RSA key)
    {
        Directory.CreateDirectory(root);
        // The four extra paths join the required set; Run expects 14 trusted entries but 13
        // checked files, and treats the texture entry as outside the Play check.
        var required = PatchService.RequiredPlayFiles.Concat(new[]
        {
            "Localization/en_us/UI/XML/fixture.lua",
            "Coll/fixture.gwm",
            "Localization/en_us/Settings/Sys/fixture.ini",
            "Localization/en_us/UI/Texture/fixture.gwo"
        });
        var entries = new List<PatchFile>();
        foreach (var path in required)
        {
            string fullPath = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            // Existing files keep their bytes; only missing ones get four placeholder bytes, so
            // the recorded hashes always match disk.
            if (!File.Exists(fullPath))
            {
                File.WriteAllBytes(fullPath, new byte[] { 1, 2, 3, 4 });
            }
            entries.Add(new PatchFile(path, PatchService.FileHash(fullPath), new FileInfo(fullPath).Length, null));
        }
        string updateDir = Path.Combine(root, ".galnolio-update");
        Directory.CreateDirectory(updateDir);
        var manifest = new PatchManifest(2, 2026110503, "integrity-fixture", entries);
        // The signed manifest and the unsigned installed record list the same entries; the forged
        // scenario edits only the record to show it alone cannot vouch for a file.
        File.WriteAllBytes(Path.Combine(updateDir, "trusted-manifest.json"), PatchPublisher.Sign(manifest, key));
        File.WriteAllBytes(Path.Combine(updateDir, "installed.json"), JsonSerializer
            .SerializeToUtf8Bytes(new InstalledPatch(manifest.Release, manifest.Version, entries), PatchService.Json));
        return new PatchChannel(
            "http://127.0.0.1:8766/manifest.json",
            key.ExportSubjectPublicKeyInfoPem(),
            2026110102,
            2,
            true);
    }

    /// <summary>
    /// All valid-root scenarios share one directory and one service, so each tamper step restores
    /// the original bytes before the next runs; a leftover change would make later steps fail for
    /// the wrong reason.
    /// </summary>
    public static void Run(string home, Action<string, bool> Check)
    {
        string root = Path.Combine(home, "critical-play");
        Directory.CreateDirectory(root);

        using RSA key = RSA.Create(2048);
        string valid = Path.Combine(root, "valid");
        PatchChannel channel = SeedFixture(valid, key);
        using var patch = new PatchService(valid, channel, null, () => false);

        // These two files are written after seeding, so no manifest entry covers them; they are
        // used to show they stay writable during a verified hold.
        string localSettings = Path.Combine(valid, "config.ini");
        File.WriteAllText(localSettings, "private screen and sound preferences");
        string localProfile = Path.Combine(valid,
            "Localization/en_us/Settings/User/profile.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(localProfile)!);
        File.WriteAllText(localProfile, "private preferences");

        // The lease stays held across every tamper step below and is released only in the finally
        // block.
        var play = patch.AcquirePlayLease();
        try
        {
            using (var verified = patch.VerifyForPlay(play))
            {
                // The counts assert that verification checks one file fewer than the manifest
                // trusts.
                Check("Play verifies only the signed critical subset",
                    verified.CheckedFiles == 13 && verified.TrustedFiles.Count == 14);
                Check("signed current bytes and four player rigs pass",
                    PatchService.RequiredPlayFiles.All(path =>
                        verified.TrustedFiles.Any(f => f.Path == path)));

                // These writes happen while the verified result is still undisposed. Each one must
                // be rejected, which shows the checked files stay held until disposal. Mono emulates
                // Windows file sharing only in part (it truncates a file before refusing a write and
                // lets a held file be renamed), so these holds are checked on Windows only.
                if (OperatingSystem.IsWindows()) Expect("checked executable cannot be changed before game launch", () =>
                    File.WriteAllBytes(Path.Combine(valid, "GodsWar.exe"), new byte[] { 9, 9, 9, 9 }));
                if (OperatingSystem.IsWindows()) Expect("checked gameplay data cannot be replaced before launch", () =>
                    File.Move(Path.Combine(valid, "GodsWar.dat"), Path.Combine(valid, "renamed.dat")));
                if (OperatingSystem.IsWindows()) Expect("checked UI script cannot be edited during voice startup", () =>
                    File.WriteAllText(
                        Path.Combine(valid, "Localization/en_us/UI/XML/fixture.lua"), "modified"));

                // These writes must succeed while the verified result is still open.
                File.WriteAllText(localSettings, "changed local graphics preferences");
                File.WriteAllText(localProfile, "changed private settings");
                Check("private preferences are outside immutable game-file hold",
                    File.ReadAllText(localSettings).StartsWith("changed")
                    && File.ReadAllText(localProfile).StartsWith("changed"));

                File.WriteAllText(
                    Path.Combine(valid, "Localization/en_us/UI/Texture/fixture.gwo"),
                    "cosmetic edits are outside bounded Play check");
                // This check passes unconditionally; what matters is that the write above
                // completes without throwing.
                Check("unselected cosmetic textures do not pretend to be anti-cheat coverage", true);

                // A second service on the same root must fail to take its own lease while play is
                // held.
                using var other = new PatchService(valid, channel, null, () => false);
                Expect("another launcher cannot update during critical validation",
                    () => other.AcquirePlayLease());
            }

            string executable = Path.Combine(valid, "GodsWar.exe");
            byte[] originalExe = File.ReadAllBytes(executable);
            // The seeded executable is four bytes, so the length is unchanged and only the hash
            // comparison can catch this.
            File.WriteAllBytes(executable, new byte[] { 9, 9, 9, 9 });
            Expect("same-size executable tamper blocks Play",
                () => patch.VerifyForPlay(play));
            // Restored immediately so the next scenario starts from matching bytes.
            File.WriteAllBytes(executable, originalExe);
            // An open writer, even one sharing read/write, must stop verification rather than let
            // it hold a file another process can still change. Mono lets a writer-held file be
            // opened for reading, so this is checked on Windows only.
            if (OperatingSystem.IsWindows())
            using (new FileStream(executable, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                // The writer stream is disposed at the end of the using block, before the settings
                // scenarios run.
                Expect("an existing writer prevents an unsafe verification hold",
                    () => patch.VerifyForPlay(play));
            }

            string settings = Path.Combine(valid,
                "Localization/en_us/Settings/Sys/Magic.ini");
            byte[] originalSettings = File.ReadAllBytes(settings);
            File.WriteAllBytes(settings, new byte[] { 9, 9, 9, 9 });
            Expect("signed metadata does not authorize altered gameplay settings",
                () => patch.VerifyForPlay(play));
            File.WriteAllBytes(settings, originalSettings);

            // Deleted after the restore above, so this step tests absence alone; the bytes are
            // rewritten right after.
            File.Delete(settings);
            Expect("missing critical file blocks Play", () => patch.VerifyForPlay(play));
            File.WriteAllBytes(settings, originalSettings);

            string journal = Path.Combine(valid, ".galnolio-update/journal.json");
            // The journal's presence alone blocks verification; it is removed once the rejection
            // is seen.
            File.WriteAllText(journal, "pending");
            Expect("pending update recovery blocks critical verification",
                () => patch.VerifyForPlay(play));
            File.Delete(journal);

            // After several rejected verifications this must succeed again, which fails if an
            // earlier attempt left a file held.
            using (var recovered = patch.VerifyForPlay(play))
            {
                Check("failed verification releases prior read handles",
                    recovered.CheckedFiles == 13);
            }
        }
        finally
        {
            play.Dispose();
        }

        // The lease is disposed before use, so verification must reject it.
        var disposed = patch.AcquirePlayLease();
        disposed.Dispose();
        Expect("disposed Play token cannot verify files", () => patch.VerifyForPlay(disposed));

        string fresh = Path.Combine(root, "fresh");
        Directory.CreateDirectory(fresh);
        // This root has only a one-byte executable and no update directory, so no signed manifest
        // or installed record exists.
        File.WriteAllBytes(Path.Combine(fresh, "GodsWar.exe"), new byte[] { 1 });
        using (var service = new PatchService(fresh, channel, null, () => false))
        using (var lease = service.AcquirePlayLease())
        {
            Expect("a fresh friend client requires signed Updates verification first",
                () => service.VerifyForPlay(lease));
        }

        // The executable is replaced and the installed record is rewritten with the new hash, but
        // the signed manifest still holds the original hash, so verification must fail.
        string forged = Path.Combine(root, "forged");
        PatchChannel forgedChannel = SeedFixture(forged, key);
        string recordPath = Path.Combine(forged, ".galnolio-update/installed.json");
        InstalledPatch record = JsonSerializer.Deserialize<InstalledPatch>(
            File.ReadAllBytes(recordPath), PatchService.Json)!;
        File.WriteAllBytes(Path.Combine(forged, "GodsWar.exe"), new byte[] { 9, 9, 9, 9 });
        record = record with
        {
            Files = record.Files.Select(f => f.Path == "GodsWar.exe"
                ? f with { Sha256 = ClientServices.Hash(new byte[] { 9, 9, 9, 9 }) }
                : f).ToList()
        };
        File.WriteAllBytes(recordPath, JsonSerializer.SerializeToUtf8Bytes(
            record, PatchService.Json));
        using (var service = new PatchService(forged, forgedChannel, null, () => false))
        using (var lease = service.AcquirePlayLease())
        {
            Expect("editing the installed hash record cannot bypass the signed manifest",
                () => service.VerifyForPlay(lease));
        }

        string unsigned = Path.Combine(root, "unsigned");
        PatchChannel unsignedChannel = SeedFixture(unsigned, key);
        string trusted = Path.Combine(unsigned, ".galnolio-update/trusted-manifest.json");
        SignedPatch signed = JsonSerializer.Deserialize<SignedPatch>(
            File.ReadAllBytes(trusted), PatchService.Json)!;
        // Only the payload changes, to the base64 of an empty JSON object, while the stored
        // signature is kept, so the signature no longer matches.
        File.WriteAllBytes(trusted, JsonSerializer.SerializeToUtf8Bytes(
            signed with { Payload = Convert.ToBase64String("{}"u8.ToArray()) },
            PatchService.Json));
        using (var service = new PatchService(unsigned, unsignedChannel, null, () => false))
        using (var lease = service.AcquirePlayLease())
        {
            Expect("tampered trusted manifest blocks Play before file checks",
                () => service.VerifyForPlay(lease));
        }

        // CriticalForPlay is checked directly here; none of these private paths may be selected.
        Check("private profiles are never selected for Play hashing",
            !PatchService.CriticalForPlay("config.ini")
            && !PatchService.CriticalForPlay(
                "Localization/en_us/Settings/User/profile.ini")
            && !PatchService.CriticalForPlay(
                "GalnolioVoice/portable-helper-settings.local.json"));
        Check("both shared faction rig families and both genders are selected",
            new[]
            {
                "Characters/base/male.jcs", "Characters/base/female.jcs",
                "Characters_New/base/male.jcs", "Characters_New/base/female.jcs"
            }.All(PatchService.CriticalForPlay));

        // Counts only IOException, InvalidDataException, ObjectDisposedException and
        // InvalidOperationException as a rejection; any other exception propagates, and no
        // exception throws an IOException carrying the scenario name, which ends Run.
        void Expect(string name, Action action)
        {
            try
            {
                action();
            }
            catch (Exception error) when (
                error is IOException or InvalidDataException or ObjectDisposedException
                or InvalidOperationException)
            {
                Check(name, true);
                return;
            }
            throw new IOException(name + ": expected rejection");
        }
    }

    /// <summary>
    /// Fixtures go under a GUID-named folder beside the report, so runs never share files. The
    /// callback throws on a false result, so the first failing check stops Run; the report is
    /// written either way and the process result is 0 on success, 1 otherwise.
    /// </summary>
    public static int RunStandalone(string report)
    {
        var passed = new List<string>();
        string? error = null;
        string root = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(report))!,
            "critical-fixtures", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            Run(root, (name, value) =>
            {
                if (!value) throw new IOException(name);
                passed.Add(name);
            });
        }
        catch (Exception exception)
        {
            error = exception.ToString();
        }
        File.WriteAllText(report, JsonSerializer.Serialize(
            new { Ok = error is null, Count = passed.Count, Passed = passed, Error = error,
                Fixtures = root, Isolated = true }, PatchService.Json));
        return error is null ? 0 : 1;
    }
}
