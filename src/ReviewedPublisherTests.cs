/*
 * Exercises the reviewed publishing path end to end against throwaway fixtures. Each case builds a
 * source tree and a composition index, runs PatchPublisher.PublishReviewed with a pin computed
 * from the index's hash, and then either checks the signed result or confirms the call threw and
 * the destination was left as it was. All cases share one RSA key. The key's PEM file is what the
 * publisher signs with. The in-memory key verifies manifests and pre-signs competing ones. Results
 * go through the caller's Check callback. A publish that was meant to fail but did not throws
 * IOException.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RalriRix;

internal static class ReviewedPublisherTests
{
    /// <summary>
    /// Root is the source tree, Destination the feed folder, which MakeFixture does not create, and
    /// Index the composition JSON.
    /// </summary>
    private sealed record Fixture(string Root, string Destination, string Index);
    public static void Run(string home,Action<string,bool> Check)
    {
        var area=Path.Combine(home,"reviewed-publication"); Directory.CreateDirectory(area);
        // The key is written to disk because PublishReviewed takes a key path, while the same
        // in-memory key is kept for verifying and signing in the checks.
        var keyPath=Path.Combine(area,"fixture-only-key.pem"); using RSA key=RSA.Create(2048); File.WriteAllText(keyPath,key.ExportPkcs8PrivateKeyPem());
        // Both source files hold the same three bytes, so a correct publication stores a single
        // object for them. The index lists exactly these two files.
        Fixture MakeFixture(string name,long release=2026110301,string version="2026.11.3.1") { var source=Path.Combine(area,name,"source"); var feed=Path.Combine(area,name,"feed"); var index=Path.Combine(area,name,"composition.json"); Directory.CreateDirectory(source); File.WriteAllBytes(Path.Combine(source,"GodsWar.exe"),[1,2,3]); File.WriteAllBytes(Path.Combine(source,"GodsWar.dat"),[1,2,3]); Write(index,release,version,Files(source,"GodsWar.exe","GodsWar.dat")); return new(source,feed,index); }
        // The pin is hashed from the index bytes at call time, so cases that rewrite the index
        // after MakeFixture still pass the pin check. The optional callback lets a case change
        // inputs or the destination while publication is in progress.
        void Publish(Fixture f,long release=2026110301,string version="2026.11.3.1",Action? before=null)=>PatchPublisher.PublishReviewed(f.Index,PatchService.FileHash(f.Index),f.Destination,keyPath,release,version,before);
        // Each read also records a signature check, so every successful publication is verified
        // against the fixture key.
        PatchManifest Read(Fixture f) { var signed=JsonSerializer.Deserialize<SignedPatch>(File.ReadAllBytes(Path.Combine(f.Destination,"manifest.json")),PatchService.Json)!; var payload=Convert.FromBase64String(signed.Payload); Check("reviewed publication RSA signature verifies",key.VerifyData(payload,Convert.FromBase64String(signed.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)); return JsonSerializer.Deserialize<PatchManifest>(payload,PatchService.Json)!; }
        // Any exception counts as the expected rejection. Success here is a test failure raised as
        // IOException rather than reported through Check.
        void Reject(string name,Action action) { try { action(); } catch { Check(name,true); return; } throw new IOException(name+": expected rejection"); }

        // Files placed beside the reviewed ones but absent from the index, including a private
        // key-like file, must not appear in the manifest.
        var exact=MakeFixture("exact"); Directory.CreateDirectory(Path.Combine(exact.Root,"Effect")); File.WriteAllText(Path.Combine(exact.Root,"Effect/unreviewed.gwo"),"must never be swept"); Directory.CreateDirectory(Path.Combine(exact.Root,"GalnolioVoice/private")); File.WriteAllText(Path.Combine(exact.Root,"GalnolioVoice/private/profile.key"),"fixture-only private sentinel"); Publish(exact); var exactManifest=Read(exact); Check("reviewed publication signs format2 exact rows",exactManifest.Format==2&&exactManifest.Release==2026110301&&exactManifest.Files.Count==2); Check("reviewed publication does not sweep extra assets or private files",!exactManifest.Files.Any(r=>r.Path.Contains("unreviewed")||r.Path.Contains("private"))); Check("reviewed identical objects deduplicated",Directory.GetFiles(Path.Combine(exact.Destination,"objects")).Length==1); Check("reviewed immutable release history retained",File.Exists(Path.Combine(exact.Destination,"releases/2026110301.json")));

        // Sixty-four zeros cannot match the index hash. The feed folder must not even be created.
        var pin=MakeFixture("bad-pin"); Reject("reviewed incorrect composition pin rejected",()=>PatchPublisher.PublishReviewed(pin.Index,new string('0',64),pin.Destination,keyPath,2026110301,"2026.11.3.1")); Check("bad composition creates no publication",!Directory.Exists(pin.Destination));
        // Each variant rewrites the index after MakeFixture with one defect: a second row
        // differing only in letter case, a private settings file, a relative path that disagrees
        // with its source, a wrong hash, a wrong size, or ready_for_review set to false.
        foreach(var name in new[]{"duplicate","protected","wrong-source-suffix","bad-hash","bad-size","not-ready"}) { var f=MakeFixture(name); var fixtures=Files(f.Root,"GodsWar.exe"); if(name=="duplicate") fixtures.Add(fixtures[0] with {Relative="Godswar.exe"}); if(name=="protected") { var relative="Localization/en_us/Settings/User/character.ini"; var path=Path.Combine(f.Root,relative.Replace('/',Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path,"fixture private preferences"); fixtures.AddRange(Files(f.Root,relative)); } if(name=="wrong-source-suffix") fixtures[0]=fixtures[0] with {Relative="Effect/hidden.gwo"}; if(name=="bad-hash") fixtures[0]=fixtures[0] with {Sha256=new('1',64)}; if(name=="bad-size") fixtures[0]=fixtures[0] with {Size=999}; Write(f.Index,2026110301,"2026.11.3.1",fixtures,name!="not-ready"); Reject("reviewed "+name+" rejected",()=>Publish(f)); Check("reviewed "+name+" preserves current manifest absence",!File.Exists(Path.Combine(f.Destination,"manifest.json"))); }

        // Index and call agree on each number, so only the release value itself is at issue: a
        // bare 1, serial 00, and a 30 February date.
        foreach(var (name,release) in new[]{("invalid-release-1",1L),("invalid-release-2026110300",2026110300L),("invalid-release-2026023001",2026023001L)}) { var f=MakeFixture(name,release); Reject("reviewed invalid calendar release "+release,()=>Publish(f,release)); }
        // The second call reuses the already published exact fixture and release 2026110301, which
        // must not replace the existing signed release.
        var mismatch=MakeFixture("release-mismatch"); Reject("reviewed CLI release must match index",()=>Publish(mismatch,2026110302)); Reject("reviewed same release cannot replace signed release",()=>Publish(exact));
        // A prior unreviewed release, 2026110102, is published first. During publication the
        // source is overwritten with three different bytes and its old timestamp is restored, so
        // only rehashing the content can detect the edit.
        var changed=MakeFixture("edit-before-commit"); PatchPublisher.Publish(changed.Root,changed.Destination,keyPath,2026110102,"old-retained"); var previousManifest=File.ReadAllBytes(Path.Combine(changed.Destination,"manifest.json")); var savedTime=File.GetLastWriteTimeUtc(Path.Combine(changed.Root,"GodsWar.exe")); Reject("reviewed source rehashed at final commit even same size and timestamp",()=>Publish(changed,before:()=>{File.WriteAllBytes(Path.Combine(changed.Root,"GodsWar.exe"),[9,8,7]); File.SetLastWriteTimeUtc(Path.Combine(changed.Root,"GodsWar.exe"),savedTime);})); Check("source edit preserves signed prior manifest and archive",File.ReadAllBytes(Path.Combine(changed.Destination,"manifest.json")).SequenceEqual(previousManifest)&&File.Exists(Path.Combine(changed.Destination,"releases/2026110102.json")));
        // Appending one space changes the index hash after the pin was computed.
        var alteredIndex=MakeFixture("index-before-commit"); Reject("reviewed index changed before commit rejected",()=>Publish(alteredIndex,before:()=>File.AppendAllText(alteredIndex.Index," "))); Check("changed index not promoted",!File.Exists(Path.Combine(alteredIndex.Destination,"manifest.json")));
        // The callback plants a manifest signed for the later release 2026110302. The reviewed
        // publish must refuse to overwrite it.
        var competing=MakeFixture("newer-at-commit"); var newer=PatchPublisher.Sign(new(2,2026110302,"newer-commit",[new("GodsWar.exe",ClientServices.Hash([7,7,7]),3,null)]),key); Reject("reviewed commit rechecks newer signed publication",()=>Publish(competing,before:()=>File.WriteAllBytes(Path.Combine(competing.Destination,"manifest.json"),newer))); Check("reviewed slow publication preserves newer signed commit",File.ReadAllBytes(Path.Combine(competing.Destination,"manifest.json")).SequenceEqual(newer));
        // An archive already holding different content for 2026110301 blocks publication. An
        // archive whose bytes equal exact's archive is accepted and left untouched. The byte
        // equality depends on this fixture matching exact's files, release, version and key.
        var archived=MakeFixture("archive-collision"); Directory.CreateDirectory(Path.Combine(archived.Destination,"releases")); var different=PatchPublisher.Sign(new(2,2026110301,"different-archive",[new("GodsWar.exe",ClientServices.Hash([8,8,8]),3,null)]),key); var releaseArchive=Path.Combine(archived.Destination,"releases/2026110301.json"); File.WriteAllBytes(releaseArchive,different); Reject("reviewed archive release number cannot be reused for different content",()=>Publish(archived)); Check("reviewed conflicting archive retained byte-identically",File.ReadAllBytes(releaseArchive).SequenceEqual(different)&&!File.Exists(Path.Combine(archived.Destination,"manifest.json"))); var retry=MakeFixture("archive-identical-retry"); Directory.CreateDirectory(Path.Combine(retry.Destination,"releases")); var identicalArchive=Path.Combine(retry.Destination,"releases/2026110301.json"); var currentBytes=File.ReadAllBytes(Path.Combine(exact.Destination,"releases/2026110301.json")); File.WriteAllBytes(identicalArchive,currentBytes); var archiveTime=File.GetLastWriteTimeUtc(identicalArchive); Publish(retry); Check("reviewed identical orphan archive can finish publication",File.ReadAllBytes(Path.Combine(retry.Destination,"manifest.json")).SequenceEqual(currentBytes)); Check("reviewed identical archive reused without rewriting",File.ReadAllBytes(identicalArchive).SequenceEqual(currentBytes)&&File.GetLastWriteTimeUtc(identicalArchive)==archiveTime);

        // The hash of three zero bytes is a well-formed SHA-256 digest and must be carried into
        // the signed row. A non-hex string must be refused.
        var bootstrap=MakeFixture("reviewed-bootstrap"); var boot=Files(bootstrap.Root,"GodsWar.exe"); var zero=ClientServices.Hash(new byte[3]); boot[0]=boot[0] with {PreviousSha256=[zero]}; Write(bootstrap.Index,2026110301,"2026.11.3.1",boot,ready:true); Publish(bootstrap); Check("reviewed signed manifest attests approved bootstrap hash",Read(bootstrap).Files.Single().PreviousSha256?.SequenceEqual(new[]{zero})==true); var badBootstrap=MakeFixture("invalid-bootstrap"); var malformed=Files(badBootstrap.Root,"GodsWar.exe"); malformed[0]=malformed[0] with {PreviousSha256=["not-a-digest"]}; Write(badBootstrap.Index,2026110301,"2026.11.3.1",malformed,ready:true); Reject("reviewed malformed bootstrap hash rejected",()=>Publish(badBootstrap));
        // The lock stream stays open only for the Reject call, so the publisher finds the lease
        // already held exclusively.
        var locked=MakeFixture("lease"); Directory.CreateDirectory(locked.Destination); using(var lockedLease=new FileStream(Path.Combine(locked.Destination,".publish.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) Reject("reviewed publisher uses existing exclusive publication lease",()=>Publish(locked));
        // Four native bases are created, one for each family and gender pair, and all four must be
        // published.
        var rigs=MakeFixture("exact-base-rigs"); var rigFixtures=Files(rigs.Root,"GodsWar.exe"); foreach(var family in new[]{"Characters","Characters_New"}) foreach(var gender in new[]{"male","female"}) { var relative=$"{family}/base/{gender}.jcs"; var path=Path.Combine(rigs.Root,relative.Replace('/',Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path,"inert native base fixture"); rigFixtures.AddRange(Files(rigs.Root,relative)); } Write(rigs.Index,2026110301,"2026.11.3.1",rigFixtures,true); Publish(rigs); Check("reviewed exact four native bases included",Read(rigs).Files.Count(r=>r.Path.EndsWith(".jcs"))==4);
        // A base file outside that set of four is refused even though its hash and size are
        // correct.
        var badBase=MakeFixture("unknown-base"); Directory.CreateDirectory(Path.Combine(badBase.Root,"Characters/base")); File.WriteAllText(Path.Combine(badBase.Root,"Characters/base/experimental.jcs"),"unapproved"); Write(badBase.Index,2026110301,"2026.11.3.1",Files(badBase.Root,"GodsWar.exe","Characters/base/experimental.jcs"),true); Reject("reviewed unknown base remains protected",()=>Publish(badBase));
        // The trust database path is accepted only with approved content. These arbitrary bytes
        // must be refused.
        var trust=MakeFixture("wrong-public-trust"); var trustPath="GalnolioVoice/FirstRun/GalnolioPublicVoiceTrust.sqlite3"; var templatePath=Path.Combine(trust.Root,trustPath.Replace('/',Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(templatePath)!); File.WriteAllText(templatePath,"not an approved template"); Write(trust.Index,2026110301,"2026.11.3.1",Files(trust.Root,"GodsWar.exe",trustPath),true); Reject("reviewed wrong public trust database hash rejected",()=>Publish(trust));

        // The row's hash and size match the real target reached through the directory link, so the
        // link itself is the only defect.
        var link=MakeFixture("linked-source"); Directory.CreateSymbolicLink(Path.Combine(link.Root,"Effect"),Path.Combine(exact.Root,"Effect")); var linkedPath=Path.Combine(link.Root,"Effect/unreviewed.gwo"); var linkedRow=new PatchPublisher.ReviewedFile("Effect/unreviewed.gwo",linkedPath,PatchService.FileHash(Path.Combine(exact.Root,"Effect/unreviewed.gwo")),new FileInfo(linkedPath).Length,null); Write(link.Index,2026110301,"2026.11.3.1",[Files(link.Root,"GodsWar.exe")[0],linkedRow],true); Reject("reviewed linked source rejected",()=>Publish(link));
    }
    /// <summary>
    /// Builds rows from files on disk. Names keep forward slashes, paths use the platform
    /// separator, and no previous hashes are set.
    /// </summary>
    internal static List<PatchPublisher.ReviewedFile> Files(string root,params string[] names)=>[.. names.Select(name=>{var path=Path.Combine(root,name.Replace('/',Path.DirectorySeparatorChar));return new PatchPublisher.ReviewedFile(name,path,PatchService.FileHash(path),new FileInfo(path).Length,null);})];
    /// <summary>
    /// Writes a format 1 index with the flags the reviewed path reads. Passing ready as false
    /// produces an index that is not ready for review.
    /// </summary>
    internal static void Write(string path,long release,string version,List<PatchPublisher.ReviewedFile> rows,bool ready=true)=>File.WriteAllBytes(path,JsonSerializer.SerializeToUtf8Bytes(new {format=1,allow_unprotected_paths=true,staging_only=true,ready_for_review=ready,requested_release=release,requested_version=version,files=rows},PatchService.Json));
}
