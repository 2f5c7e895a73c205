/*
 * Publishes signed patch releases into a destination folder as content-addressed copies under
 * objects/, an archived manifest under releases/<release>.json, and a live manifest.json.
 * PublishReviewed takes a JSON composition pinned by its SHA-256, checks every listed source, and
 * writes a format 2 manifest that can carry earlier hashes per file. Publish scans a client
 * folder's core files and asset folders and writes a format 1 manifest. Both hold a lock-file
 * lease and use RequireNewer so that an existing manifest must verify with the same key and carry
 * a lower release. Each object is copied through a verified temporary file, then the optional
 * beforeCommit hook runs, checks repeat, and the archive is written before the manifest.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace RalriRix;

static class PatchPublisher
{
 /// <summary>
 /// Public entry point; it forwards with no beforeCommit hook.
 /// </summary>
 public static void PublishReviewed(string compositionPath, string expectedCompositionSha256, string destination, string privatePath, long release, string version) => PublishReviewed(compositionPath, expectedCompositionSha256, destination, privatePath, release, version, null);
 /// <summary>
 /// beforeCommit runs after all objects are stored but before the final re-verification and the two
 /// manifest writes, so work injected there is caught by those checks.
 /// </summary>
 internal static void PublishReviewed(string compositionPath, string expectedCompositionSha256, string destination, string privatePath, long release, string version, Action? beforeCommit)
 {
  // Paths are made absolute first so the string-prefix tests in Within compare like with like.
  compositionPath = Path.GetFullPath(compositionPath); destination = Path.GetFullPath(destination); privatePath = Path.GetFullPath(privatePath); RequireRegular(compositionPath);
  if (new FileInfo(compositionPath).Length > 32L*1024*1024) throw new InvalidDataException("The reviewed composition is too large.");
  // The file is hashed on disk, then read and its bytes are hashed again, so the JSON that gets
  // parsed is exactly the content that matched the expected digest.
  if (!PatchService.Digest.IsMatch(expectedCompositionSha256) || PatchService.FileHash(compositionPath)!=expectedCompositionSha256) throw new IOException("The reviewed composition checksum does not match. Nothing was published.");
  byte[] compositionBytes = File.ReadAllBytes(compositionPath); if (ClientServices.Hash(compositionBytes)!=expectedCompositionSha256 || compositionBytes.Length > 32L*1024*1024) throw new IOException("The reviewed composition changed or is too large.");
  var review = JsonSerializer.Deserialize<ReviewedIndex>(compositionBytes, PatchService.Json) ?? throw new InvalidDataException("The reviewed composition is missing.");
  // The composition must be format 1, staging-only and ready for review, and must repeat the
  // requested release and version. The release's last two digits must be 01–99, and the digits
  // before them must parse as yyyyMMdd. The version must be at most 60 ASCII letters, digits, '-',
  // '.' or '_', and there must be 1–50000 files.
  if (review.Format!=1 || !review.StagingOnly || !review.ReadyForReview || review.Release!=release || review.Version!=version || release < 2026110301L || release%100<1 || release%100>99 || !DateOnly.TryParseExact((release/100).ToString("D8", System.Globalization.CultureInfo.InvariantCulture), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _) || string.IsNullOrWhiteSpace(version) || version.Length > 60 || version.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.' && c != '_') || review.Files is null || review.Files.Count < 1 || review.Files.Count > 50000) throw new InvalidDataException("The composition is not a complete reviewed release with a valid release number.");
  // A key or composition inside the destination would itself become publishable content.
  if (Within(privatePath, destination) || Within(compositionPath, destination)) throw new IOException("Keep the composition and signing key outside publication.");
  // The set is case-insensitive, so "Data/A.pak" and "data/a.pak" count as duplicates.
  var relatives = new HashSet<string>(StringComparer.OrdinalIgnoreCase); ulong total = 0;
  foreach (ReviewedFile row in review.Files)
  {
   if (row is null || !relatives.Add(row.Relative) || !PatchService.Digest.IsMatch(row.Sha256) || row.Size is < 0 or > 1024L*1024*1024) throw new InvalidDataException("The composition has an invalid or duplicate file.");
   // The optional earlier hashes are limited to 128 distinct valid digests.
   if (row.PreviousSha256 is not null && (row.PreviousSha256.Count>128 || row.PreviousSha256.Any(h=>!PatchService.Digest.IsMatch(h)) || row.PreviousSha256.Distinct().Count()!=row.PreviousSha256.Count)) throw new InvalidDataException("The reviewed bootstrap hashes are invalid.");
   if (!PatchService.ApprovedVoiceTrust(row.Relative, row.Sha256, release)) throw new InvalidDataException("The public voice trust template or certificate does not match its approved pin.");
   string source=Path.GetFullPath(row.Source);
   // The source must be a fully qualified, non-UNC path ending in "/" plus the relative path, e.g.
   // Relative "Data/a.pak" with Source "C:\stage\Data\a.pak".
   if (!Path.IsPathFullyQualified(row.Source) || row.Source.StartsWith("\\\\", StringComparison.Ordinal) || !source.Replace('\\','/').EndsWith("/"+row.Relative, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A source does not mirror its reviewed client path.");
   // One directory level is stripped per relative segment: "Data/a.pak" has two parts, so
   // C:\stage\Data\a.pak becomes C:\stage, the staging root.
   string root=source; foreach(var part in row.Relative.Split('/')) root=Path.GetDirectoryName(root)!;
   // Resolving the relative path under that root through PatchService.Safe must lead back to the
   // same source.
   if (root is null || !PatchService.Safe(root,row.Relative,true).Equals(source,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A source path is not safe.");
   if (Within(destination,root) || Within(source,destination)) throw new IOException("Keep publication separate from all reviewed sources.");
   RequireRegular(source);
   if (new FileInfo(source).Length!=row.Size) throw new IOException("A reviewed source has the wrong size.");
   // checked makes an overflowing total throw OverflowException instead of wrapping.
   total=checked(total+(ulong)row.Size);
  }
  // The client executable must be listed, and the combined size is capped at 30 GiB.
  if (!relatives.Contains("GodsWar.exe") || total>30UL*1024*1024*1024) throw new InvalidDataException("The reviewed release is incomplete or too large.");
  // Rejects a path that is also a folder prefix of another, e.g. "Data" alongside "Data/a.pak",
  // since both cannot exist in one client.
  foreach (string relative in relatives) { int slash=relative.IndexOf('/'); while(slash>=0){ if(relatives.Contains(relative[..slash])) throw new InvalidDataException("Conflicting reviewed client paths."); slash=relative.IndexOf('/', slash+1); } }
  // The signing key is loaded only after the composition has passed every check.
  RequireRegular(privatePath); using var key=RSA.Create(); key.ImportFromPem(File.ReadAllText(privatePath));
  // The lease stays open until the method returns, which blocks a second publisher on the same
  // folder.
  Directory.CreateDirectory(destination); using var lease=Lease(destination);
  // Checking the existing manifest before copying stops a stale or foreign-key release before any
  // objects are written.
  Directory.CreateDirectory(PatchService.Safe(destination,"objects",false)); string manifest=PatchService.Safe(destination,"manifest.json",false); RequireNewer(manifest,key,release);
  var files=new List<PatchFile>();
  // Sorting makes the manifest's file order independent of the composition's order.
  foreach(var row in review.Files.OrderBy(r=>r.Relative,StringComparer.OrdinalIgnoreCase))
  {
    RequireReviewedSource(row); string store=PatchService.Safe(destination,"objects/"+row.Sha256,false);
    // Objects are named by hash, so an existing object with the right size and hash is reused
    // rather than copied again.
    if(!File.Exists(store)||new FileInfo(store).Length!=row.Size||PatchService.FileHash(store)!=row.Sha256)
    {
     // A unique temporary name keeps concurrent or interrupted copies of the same hash apart.
     string temporary=PatchService.Safe(destination,"objects/"+row.Sha256+"."+Guid.NewGuid().ToString("N")+".tmp",false);
     // The copy is verified, flushed to disk, and only then moved over the object name. The
     // finally block removes the temporary file whenever any step fails.
     try{File.Copy(row.Source,temporary,false);if(new FileInfo(temporary).Length!=row.Size||PatchService.FileHash(temporary)!=row.Sha256)throw new IOException("A reviewed source changed while copying. The current release was preserved.");using(var durable=new FileStream(temporary,FileMode.Open,FileAccess.ReadWrite,FileShare.None))durable.Flush(true);File.Move(temporary,store,true);}
     finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    // The current hash is dropped from the earlier-hash list; a null list stays null.
    files.Add(new PatchFile(row.Relative,row.Sha256,row.Size,row.PreviousSha256?.Where(h=>h!=row.Sha256).ToList()));
  }
  beforeCommit?.Invoke();
  // After the hook the composition and every source are checked again, so a change during copying
  // aborts before anything is committed.
  RequireRegular(compositionPath); if(PatchService.FileHash(compositionPath)!=expectedCompositionSha256) throw new IOException("The reviewed composition changed before publication.");
  foreach(var row in review.Files) RequireReviewedSource(row);
  // The format 2 manifest is signed only after the last freshness check.
  RequireNewer(manifest,key,release); byte[] signed=Sign(new PatchManifest(2,release,version,files),key); string history=PatchService.Safe(destination,$"releases/{release}.json",false);
  // Re-running the same release is allowed only if it produces byte-identical signed output.
  if(File.Exists(history)&&!File.ReadAllBytes(history).SequenceEqual(signed))throw new IOException("This release number already has a different archived composition. Use a new release number.");
  // The archive is written before the live manifest, so the manifest is replaced only once its
  // archive exists.
  if(!File.Exists(history))PatchService.Atomic(history,signed); RequireNewer(manifest,key,release); PatchService.Atomic(manifest,signed);
 }
 /// <summary>
 /// Equal paths or a prefix ending in a separator count as inside, so "C:\pub\x" is within "C:\pub"
 /// but "C:\public" is not. The comparison ignores case.
 /// </summary>
 static bool Within(string path,string directory)=>path.Equals(directory,StringComparison.OrdinalIgnoreCase)||path.StartsWith(directory.TrimEnd('\\','/')+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Each component from the path up to the drive root is checked for a reparse point. A missing
 /// component makes GetAttributes throw, and the final File.Exists rejects a path that is a folder.
 /// </summary>
 static void RequireRegular(string path){for(string? current=path;current!=null;current=Path.GetDirectoryName(current)) if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException("Reviewed publication cannot use linked paths.");if(!File.Exists(path))throw new IOException("A reviewed source is missing.");}
 /// <summary>
 /// Re-reads the source's size and hash right before it is used.
 /// </summary>
 static void RequireReviewedSource(ReviewedFile row){RequireRegular(row.Source);if(new FileInfo(row.Source).Length!=row.Size||PatchService.FileHash(row.Source)!=row.Sha256)throw new IOException("A reviewed source changed. The current release was preserved.");}
 public static void InitializeKey(string privatePath,string publicPath)
 {
  // Neither key file is overwritten; if either exists, nothing is generated.
  if(File.Exists(privatePath)||File.Exists(publicPath))throw new IOException("Signing key already exists; it was not replaced.");
  // Writes a 3072-bit pair as a PKCS#8 private PEM and a SubjectPublicKeyInfo public PEM.
  Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(privatePath))!);Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(publicPath))!);using RSA key=RSA.Create(3072);File.WriteAllText(privatePath,key.ExportPkcs8PrivateKeyPem());File.WriteAllText(publicPath,key.ExportSubjectPublicKeyInfoPem());
 }
 public static byte[] Sign(PatchManifest manifest,RSA key)
 {
  byte[] payload=JsonSerializer.SerializeToUtf8Bytes(manifest,PatchService.Json);
  // The signature covers the exact serialized payload bytes, which are base64-wrapped so a
  // verifier checks those bytes rather than re-serialized JSON.
  return JsonSerializer.SerializeToUtf8Bytes(new SignedPatch(Convert.ToBase64String(payload),Convert.ToBase64String(key.SignData(payload,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))),PatchService.Json);
 }
 public static void Publish(string root,string destination,string privatePath,long release,string version) => Publish(root, destination, privatePath, release, version, null);
 internal static void Publish(string root,string destination,string privatePath,long release,string version, Action? beforeCommit)
 {
  root=Path.GetFullPath(root);
  destination=Path.GetFullPath(destination);
  privatePath=Path.GetFullPath(privatePath);
  // The key is rejected only when it lies strictly below the destination, not when it equals it.
  if(Within(destination,root)||Within(root,destination)||privatePath.StartsWith(destination+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
   throw new IOException("Keep the publication folder outside the client, and the signing key outside publication.");
  using RSA key=RSA.Create();key.ImportFromPem(File.ReadAllText(privatePath));
  List<PatchFile> files=[];var paths=new List<string>();
  // Core files are included only if they exist in the client folder.
  foreach(string rel in PatchService.CoreFiles)if(File.Exists(Path.Combine(root,rel)))paths.Add(rel);
  foreach(string folder in PatchService.AssetFolders)
  {
   string directory=PatchService.Safe(root,folder,false);
   if(!Directory.Exists(directory))continue;
   // Linked entries are skipped, and inaccessible entries throw instead of being silently left
   // out.
   var options=new EnumerationOptions{RecurseSubdirectories=true,AttributesToSkip=FileAttributes.ReparsePoint,IgnoreInaccessible=false};
   foreach(string full in Directory.EnumerateFiles(directory,"*",options))
   {
    string rel=Path.GetRelativePath(root,full).Replace('\\','/');
    string[] parts=rel.Split('/');
    // Skips anything under Localization/<name>/Settings/User/.
    if(parts.Length>=5&&parts[0].Equals("Localization",StringComparison.OrdinalIgnoreCase)&&parts[2].Equals("Settings",StringComparison.OrdinalIgnoreCase)&&parts[3].Equals("User",StringComparison.OrdinalIgnoreCase))continue;
    // Files rejected by PatchService.Allowed, or with "backup" in any path segment, are left out.
    if(!PatchService.Allowed(rel)||parts.Any(p=>p.Contains("backup",StringComparison.OrdinalIgnoreCase)))continue;
    paths.Add(rel);
   }
  }
  // This lookup is case-sensitive, unlike the reviewed path's set.
  if(!paths.Contains("GodsWar.exe"))throw new IOException("Choose the real game client folder.");
  Directory.CreateDirectory(destination);
  using var publishLease=Lease(destination);
  Directory.CreateDirectory(PatchService.Safe(destination,"objects",false));
  string manifestPath=PatchService.Safe(destination,"manifest.json",false);
  RequireNewer(manifestPath,key,release);
  foreach(string rel in paths.OrderBy(p=>p,StringComparer.OrdinalIgnoreCase))
  {
   string source=PatchService.Safe(root,rel,true);
   long size=new FileInfo(source).Length;
   string hash=PatchService.FileHash(source);
   // Files over 1 GiB are rejected, after hashing.
   if(size>1024L*1024*1024)throw new IOException("A client file exceeds the supported size.");
   string store=PatchService.Safe(destination,"objects/"+hash,false);
   if(!File.Exists(store)||new FileInfo(store).Length!=size||PatchService.FileHash(store)!=hash)
   {
    string temporaryStore=PatchService.Safe(destination,"objects/"+hash+"."+Guid.NewGuid().ToString("N")+".tmp",false);
    try
    {
     File.Copy(source,temporaryStore,false);
     if(new FileInfo(temporaryStore).Length!=size||PatchService.FileHash(temporaryStore)!=hash)throw new IOException("A client file changed while publishing. Try again when editing has finished.");
     using(var durable=new FileStream(temporaryStore,FileMode.Open,FileAccess.ReadWrite,FileShare.None))durable.Flush(true);
     File.Move(temporaryStore,store,true);
    }finally{if(File.Exists(temporaryStore))File.Delete(temporaryStore);}
   }
   files.Add(new PatchFile(rel,hash,size,null));
  }
  // The 50000-file cap is checked only after all objects are stored.
  if(files.Count>50000)throw new IOException("Too many client files.");
  // The format 1 manifest is signed before the hook runs; only the freshness checks repeat
  // afterwards.
  byte[] signed=Sign(new PatchManifest(1,release,version,files),key);
  beforeCommit?.Invoke();
  RequireNewer(manifestPath,key,release);
  // Unlike the reviewed path, an existing archive for this release is overwritten without
  // comparison.
  PatchService.Atomic(PatchService.Safe(destination,$"releases/{release}.json",false),signed);
  RequireNewer(manifestPath,key,release);
  PatchService.Atomic(manifestPath,signed);
 }
 [System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "This method is the Windows build path.")]
 static FileStream Lease(string destination)
 {
  // FileShare.None makes a second open of the lock file fail while the first is held.
  try { return new FileStream(PatchService.Safe(destination, ".publish.lock", false), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
  catch (IOException ex) when ((ex.HResult & 0xffff) is 32 or 33) { throw new IOException("Another publisher is preparing this update folder. Wait for it to finish, then publish again.", ex); }
 }
 static void RequireNewer(string manifestPath,RSA key,long release)
 {
  // Without an existing manifest, any release number is accepted.
  if(!File.Exists(manifestPath))return;
  var old=JsonSerializer.Deserialize<SignedPatch>(File.ReadAllBytes(manifestPath),PatchService.Json)?? throw new InvalidDataException("The existing publication manifest is invalid.");
  byte[] bytes=Convert.FromBase64String(old.Payload);
  // The existing manifest must verify against the public half of the key now in use.
  if(!key.VerifyData(bytes,Convert.FromBase64String(old.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new IOException("Existing publication was signed with a different key.");
  var current=JsonSerializer.Deserialize<PatchManifest>(bytes,PatchService.Json)??throw new InvalidDataException("The existing publication manifest is invalid.");
  // An equal release number is rejected as well as a lower one.
  if(release<=current.Release)throw new IOException("Use a higher release number than the currently published update.");
 }
 /// <summary>
 /// Maps the composition's snake_case JSON names; Files and the other unmapped names follow the
 /// PatchService.Json settings.
 /// </summary>
 internal sealed record ReviewedIndex([property: JsonPropertyName("format")]int Format,[property: JsonPropertyName("staging_only")]bool StagingOnly,[property: JsonPropertyName("ready_for_review")]bool ReadyForReview,[property: JsonPropertyName("requested_release")]long Release,[property: JsonPropertyName("requested_version")]string Version,List<ReviewedFile> Files);
 internal sealed record ReviewedFile(string Relative,string Source,string Sha256,long Size,[property: JsonPropertyName("previous_sha256")]List<string>? PreviousSha256=null);
}
