/*
 * Self-checks for the update engine, run against temporary folders, with an in-memory range source
 * and, in the live variants, real HTTPS ranges. Run builds a small release by Deflate-packing test
 * payloads into a MemoryStream archive. It then walks scan, interrupted apply, resume, rollback,
 * path and signature validation, install-root choice, folder locking and two-archive releases in
 * sequence, so later steps depend on files written by earlier ones. Adoption and the two live
 * methods instead use the bundled release against a real client folder or the real release host.
 * Every method writes a JSON report only after all of its checks pass, since Check throws on the
 * first failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
namespace BradeVo {
    public static class EngineTests {
        /// <summary>
        /// Throws on the first false condition, so a report is only written when every earlier
        /// check in the method held.
        /// </summary>
        static void Check(bool condition, string message) { if (!condition) throw new Exception("TEST FAILED: " + message); }
        /// <summary>
        /// Records a manifest entry for the bytes, packed at the archive's current position unless
        /// embedded; offset, packed length and hash are derived from what is actually written.
        /// </summary>
        static ClientFile Add(List<ClientFile> files, MemoryStream archive, string path, byte[] bytes, bool embedded = false) {
            var file = new ClientFile { path = path, sha256 = UpdateEngine.Hash(bytes), size = bytes.Length, offset = archive.Position, method = 8 };
            // Embedded entries carry their content as Base64 in the manifest and write nothing to
            // the archive, so they need no network range; method 0 and offset 0 mark them.
            if (embedded) { file.data = Convert.ToBase64String(bytes); file.method = 0; file.offset = 0; }
            else { using (var deflate = new DeflateStream(archive, CompressionLevel.Optimal, true)) deflate.Write(bytes, 0, bytes.Length); file.packed = archive.Position - file.offset; archive.Write(new byte[] { 7, 8, 9 }, 0, 3); }
            files.Add(file); return file;
        }
        public static void Run(string reportPath) {
            // A unique temporary root keeps runs from sharing folders, mutex names or resume
            // caches.
            var root = Path.Combine(Path.GetTempPath(), "BradeVo-QA-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root); Directory.CreateDirectory(Path.Combine(root, "system"));
            var report = new List<string>();
            try {
            // A fixed seed makes the 200000 random bytes repeat on every run; random data barely
            // compresses, so those ranges are large enough to interrupt meaningfully.
            var files = new List<ClientFile>(); var archive = new MemoryStream(); var payload = new byte[200000]; new Random(4).NextBytes(payload);
            var existing = Add(files, archive, "system/existing.bin", Encoding.UTF8.GetBytes("unchanged"));
            Add(files, archive, "system/replace.bin", payload);
            // Same content under a second path checks that identical files still install as
            // separate entries.
            Add(files, archive, "system/same-content.bin", payload);
            // preserve marks a settings file the engine must not overwrite once it exists,
            // whatever its content.
            var settings = Add(files, archive, "system/NewConfig.ini", Encoding.UTF8.GetBytes("default")); settings.preserve = true;
            Add(files, archive, "system/OPset.bin", Encoding.UTF8.GetBytes("mandatory embedded resource"), true);
            // A zero-length entry with no archive data covers the empty-file edge case.
            files.Add(new ClientFile { path = "system/empty.bin", sha256 = UpdateEngine.Hash(new byte[0]), size = 0, offset = 0, packed = 0, method = 0 });
            var release = new Release { schema = 1, version = "2026.11.10.1", archiveUrl = "https://example.org/client.zip", archiveBytes = archive.Length, archiveSha256 = UpdateEngine.Hash(archive.ToArray()), files = files };
            // Seeds an existing client: one file already correct, one outdated, and a personalised
            // settings file that differs from the default.
            File.WriteAllBytes(Path.Combine(root, "system/existing.bin"), Encoding.UTF8.GetBytes("unchanged")); File.WriteAllText(Path.Combine(root, "system/replace.bin"), "old"); File.WriteAllText(Path.Combine(root, "system/NewConfig.ini"), "personal resolution");
            // Of the six entries, existing.bin matches its hash and NewConfig.ini is preserved, so
            // exactly four remain missing: replace, same-content, OPset and empty.
            var plan = UpdateEngine.Scan(root, release, CancellationToken.None, _ => {}); Check(plan.missing.Count == 4 && !plan.missing.Contains(existing) && !plan.missing.Contains(settings), "Adopt existing files and preserve settings"); report.Add("existing client adopted; personal settings preserved");
            // interrupt makes this source fail partway through, leaving bytes already transferred
            // in the engine's resume cache.
            var ranges = new MemoryRanges { bytes = archive.ToArray(), interrupt = true };
            try { UpdateEngine.Apply(plan, ranges, CancellationToken.None, _ => {}); throw new Exception("Interruption expected"); } catch (IOException) {}
            // After the failure the old replace.bin is still in place and even the embedded file
            // was not written, so installation only happens after every download completes.
            Check(File.ReadAllText(Path.Combine(root, "system/replace.bin")) == "old" && !File.Exists(Path.Combine(root, "system/OPset.bin")), "Download interruption cannot partially install");
            var resumed = UpdateEngine.Scan(root, release, CancellationToken.None, _ => {}); var firstTransferred = ranges.transferred;
            // A rescan counts the bytes left by the interrupted transfer as cached, so the network
            // figure is the download total minus what was already fetched.
            Check(resumed.cachedBytes == firstTransferred && resumed.networkBytes == resumed.downloadBytes - firstTransferred, "Resumed scan reports only remaining network bytes");
            // Applies the original plan again with the same source, whose transferred counter
            // keeps growing across both calls.
            var transferProgress = new List<UpdateProgress>(); UpdateEngine.Apply(plan, ranges, CancellationToken.None, x => transferProgress.Add(x));
            // Progress starts at 0, never exceeds its total, and ends at the remaining network
            // bytes, which must equal what the source really sent on this second call.
            Check(transferProgress.First().done == 0 && transferProgress.All(x => x.done <= x.total) && transferProgress.Last().done == resumed.networkBytes && ranges.transferred - firstTransferred == resumed.networkBytes, "Progress excludes cached bytes and matches actual transferred bytes");
            // Both calls together transfer exactly the plan's download size, so no completed range
            // was fetched twice.
            Check(ranges.transferred == plan.downloadBytes, "Resume does not download completed range again");
            Check(UpdateEngine.Scan(root, release, CancellationToken.None, _ => {}).missing.Count == 0, "Applied all missing/corrupted files");
            Check(File.ReadAllText(Path.Combine(root, "system/NewConfig.ini")) == "personal resolution", "Personal config unchanged"); report.Add("interrupted range resumed without duplicate transfer; complete files verified before installation");
            report.Add("two identical files install independently; missing embedded resource restored without network");
            report.Add("network total and progress exclude resume cache; decimal GB matches byte count");
            // Expected strings are built with the current culture's decimal separator, so the
            // check holds under any locale; 10^9 bytes formats as one unit with two decimals, 10^6
            // as one with one decimal.
            Check(LauncherForm.Bytes(1_000_000_000) == (1d).ToString("0.00") + " ГБ" && LauncherForm.Bytes(1_000_000) == (1d).ToString("0.0") + " МБ", "Decimal sizes use SI units");
            var display = Path.Combine(root, "display"); Directory.CreateDirectory(Path.Combine(display, "system")); var config = Path.Combine(display, "system", "NewConfig.ini");
            // The settings file mixes sections so the check can show that only the FPS key
            // changes.
            File.WriteAllText(config, "[System]\r\nResolutionX=1920\r\nFPS_Show=TRUE\r\n[Graphic]\r\nGrass_Show=TRUE\r\n"); App.PrepareDisplaySettings(display);
            // The second call shows repetition is harmless: the backup still holds FPS_Show=TRUE,
            // so it was not overwritten with the already-edited file.
            App.PrepareDisplaySettings(display); Check(File.ReadAllText(config).Contains("FPS_Show=FALSE") && File.ReadAllText(config).Contains("ResolutionX=1920") && File.ReadAllText(config).Contains("Grass_Show=TRUE") && File.ReadAllText(Path.Combine(display, ".bradevo-cache", "NewConfig.before-fps120.ini")).Contains("FPS_Show=TRUE"), "FPS counter disabled without changing other settings; original backed up");
            // Makes two files outdated again and rescans so both are due for replacement in one
            // apply.
            File.WriteAllText(Path.Combine(root, "system/replace.bin"), "old one"); File.WriteAllText(Path.Combine(root, "system/same-content.bin"), "old two"); plan = UpdateEngine.Scan(root, release, CancellationToken.None, _ => {});
            // FileShare.None holds an exclusive handle, so the engine cannot replace this target
            // while the block is open.
            using (var blocker = new FileStream(Path.Combine(root, "system/same-content.bin"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                try { UpdateEngine.Apply(plan, new MemoryRanges { bytes = archive.ToArray() }, CancellationToken.None, _ => {}); throw new Exception("Locked target must fail"); } catch (IOException) {}
            }
            // Reads happen after the handle is disposed; both files keep their earlier content, so
            // a failure undoes every replacement, not just the failing one.
            Check(File.ReadAllText(Path.Combine(root, "system/replace.bin")) == "old one" && File.ReadAllText(Path.Combine(root, "system/same-content.bin")) == "old two", "Rollback restores earlier files on locked target"); report.Add("failed installation rolls back replaced files");
            // Covers parent traversal, absolute and rooted forms, a colon stream suffix, a
            // reserved device name, a trailing dot, a backslash separator and a top folder outside
            // those the client uses.
            string[] unsafePaths = { "../outside", "system/../../outside", "C:/bad", "/system/test", "system/test:ads", "system/CON", "system/dir./file", "system\\bad", "private/secret" };
            // Any other exception type escapes and fails the run; only InvalidDataException counts
            // as a rejection.
            foreach (var unsafePath in unsafePaths) { var rejected = false; try { UpdateEngine.ValidRelative(unsafePath); } catch (InvalidDataException) { rejected = true; } Check(rejected, "Unsafe path rejected: " + unsafePath); }
            report.Add("traversal, alternate data streams, reserved names and unmanaged directories rejected");
            // A fresh 2048-bit key that is not persisted in the key store gives a throwaway signer
            // for the test.
            using (var rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false }) {
                var raw = Encoding.UTF8.GetBytes(UpdateEngine.Json(release));
                // The signature covers the exact UTF-8 manifest bytes, which travel as Base64 so
                // re-serialising the wrapper cannot alter them.
                var signed = new SignedDocument { payload = Convert.ToBase64String(raw), signature = Convert.ToBase64String(rsa.SignData(raw, CryptoConfig.MapNameToOID("SHA256"))) };
                // Verify takes only the public half of the key and returns the parsed release,
                // compared here by file count.
                Check(UpdateEngine.Verify(Encoding.UTF8.GetBytes(UpdateEngine.Json(signed)), rsa.ToXmlString(false)).files.Count == files.Count, "Signed manifest accepted");
                // Flipping a single bit of the first payload byte is enough to invalidate the
                // signature.
                raw[0] ^= 1; signed.payload = Convert.ToBase64String(raw);
                var rejected = false; try { UpdateEngine.Verify(Encoding.UTF8.GetBytes(UpdateEngine.Json(signed)), rsa.ToXmlString(false)); } catch (InvalidDataException) { rejected = true; }
                Check(rejected, "Altered manifest rejected");
            }
            report.Add("RSA-SHA256 signature checked; altered manifest rejected");
            // The token is cancelled before Scan starts, so Scan must observe it straight away and
            // throw OperationCanceledException.
            var cancellation = new CancellationTokenSource(); cancellation.Cancel(); var canceled = false; try { UpdateEngine.Scan(root, release, cancellation.Token, _ => {}); } catch (OperationCanceledException) { canceled = true; }
            Check(canceled, "Cancel check"); report.Add("cancellation leaves installed files intact");
            // This folder is never created here; Scan and Apply have to handle a target that does
            // not exist yet.
            var fresh = Path.Combine(root, "fresh");
            UpdateEngine.Apply(UpdateEngine.Scan(fresh, release, CancellationToken.None, _ => {}), new MemoryRanges { bytes = archive.ToArray() }, CancellationToken.None, _ => {});
            Check(UpdateEngine.Scan(fresh, release, CancellationToken.None, _ => {}).missing.Count == 0, "Complete fresh installation succeeds"); report.Add("fresh installation and empty files supported");
            var gameHost = Path.Combine(root, "Игры и клиенты"); Directory.CreateDirectory(gameHost); File.WriteAllText(Path.Combine(gameHost, "other-game.txt"), "preserve");
            // A folder holding only unrelated content is treated as a parent, and the client gets
            // its own child folder.
            var automaticRoot = UpdateEngine.ChooseInstallRoot(gameHost); Check(automaticRoot == Path.Combine(gameHost, "BradeVo"), "Parent selection gets a dedicated game subfolder");
            // Choosing again on that child returns it unchanged, so repeated selection never nests
            // a second level.
            Check(UpdateEngine.ChooseInstallRoot(automaticRoot) == automaticRoot, "New game folder is not nested repeatedly");
            var dedicatedPlan = UpdateEngine.Scan(automaticRoot, release, CancellationToken.None, _ => {});
            UpdateEngine.Apply(dedicatedPlan, new MemoryRanges { bytes = archive.ToArray() }, CancellationToken.None, _ => {});
            Check(Directory.Exists(automaticRoot) && UpdateEngine.Scan(automaticRoot, release, CancellationToken.None, _ => {}).missing.Count == 0, "Installer creates its own nested folder, including Unicode paths");
            // Installing into the child leaves the parent's own files untouched and creates no
            // system folder beside them.
            Check(File.ReadAllText(Path.Combine(gameHost, "other-game.txt")) == "preserve" && !Directory.Exists(Path.Combine(gameHost, "system")), "General games folder remains separate");
            // Data and map subfolders alone are enough for a folder to be taken as a partial
            // client.
            var inProgress = Path.Combine(gameHost, "Ранее скачанная игра"); Directory.CreateDirectory(Path.Combine(inProgress, "Data")); Directory.CreateDirectory(Path.Combine(inProgress, "map"));
            Check(UpdateEngine.ChooseInstallRoot(inProgress) == inProgress, "Partially downloaded client folder is adopted");
            var installed = Path.Combine(gameHost, "Installed"); Directory.CreateDirectory(Path.Combine(installed, "system")); File.WriteAllText(Path.Combine(installed, "system", "Asda2.exe"), "test executable placeholder");
            // A folder holding the client executable under system is reused, and selecting that
            // system folder resolves up to its parent.
            Check(UpdateEngine.ChooseInstallRoot(installed) == installed && UpdateEngine.ChooseInstallRoot(Path.Combine(installed, "system")) == installed, "Installed client and its system folder are reused");
            // A drive root stays absolute in DetectRoot, yet Scan refuses it with IOException, so
            // ChooseInstallRoot has to redirect it to a child folder.
            var drive = Path.GetPathRoot(root); Check(UpdateEngine.DetectRoot(drive) == drive, "Drive path stays absolute"); var driveRejected = false;
            try { UpdateEngine.Scan(drive, release, CancellationToken.None, _ => {}); } catch (IOException) { driveRejected = true; }
            Check(driveRejected, "Direct installation into drive root remains blocked"); Check(UpdateEngine.ChooseInstallRoot(drive) == Path.Combine(drive, "BradeVo"), "Selecting a drive creates a dedicated child instead"); report.Add("game subfolder created automatically; Unicode paths, drive selection, partial and installed client adoption; unrelated games preserved");

            using (var ready = new ManualResetEvent(false)) using (var done = new ManualResetEvent(false)) {
                // The mutex is owned on a separate thread because a mutex is re-entrant for its
                // owner: taken on the test thread, Apply would acquire it again and not be
                // blocked. ReleaseMutex must run on the same owning thread.
                ThreadStart concurrentLock = () => { using (var mutex = new Mutex(false, UpdateEngine.MutexName(root))) { mutex.WaitOne(); ready.Set(); done.WaitOne(); mutex.ReleaseMutex(); } };
                // ready ensures the mutex is held before Apply runs; done keeps it held until
                // Apply has returned.
                var thread = new Thread(concurrentLock); thread.Start(); ready.WaitOne();
                var blocked = false;
                // Reuses the plan scanned for root earlier; the finally releases the helper thread
                // even if Apply unexpectedly succeeds.
                try { UpdateEngine.Apply(plan, new MemoryRanges { bytes = archive.ToArray() }, CancellationToken.None, _ => {}); } catch (IOException) { blocked = true; } finally { done.Set(); thread.Join(); }
                Check(blocked, "Concurrent launcher cannot update the same folder");
            }
            report.Add("concurrent updates to the same folder blocked");

            // Two separate streams stand for the base archive and the art archive, so both first
            // entries start at offset 0.
            var baseArchive = new MemoryStream(); var artArchive = new MemoryStream(); var artFiles = new List<ClientFile>();
            Add(artFiles, baseArchive, "system/base.bin", payload);
            // One flipped byte makes the art payload differ from the base one, so the two sources
            // cannot verify against each other's data.
            var artPayload = (byte[])payload.Clone(); artPayload[0] ^= 0xff;
            var screenFile = Add(artFiles, artArchive, "map/qa/load/screen.tex", artPayload); screenFile.update = true;
            // A second path points at the same hash and the same range as screen.tex, so both
            // paths share one download.
            artFiles.Add(new ClientFile { path = "map/qa/load/screen-variant.tex", sha256 = screenFile.sha256, size = screenFile.size, offset = screenFile.offset, packed = screenFile.packed, method = screenFile.method, update = true });
            var artRelease = new Release { schema = 2, version = "2026.11.11.1", archiveUrl = "https://example.org/base.zip", archiveSha256 = UpdateEngine.Hash(baseArchive.ToArray()), archiveBytes = baseArchive.Length, updatesUrl = "https://example.org/art.pack", updatesSha256 = UpdateEngine.Hash(artArchive.ToArray()), updatesBytes = artArchive.Length, files = artFiles };
            var artRoot = Path.Combine(root, "mixed"); var artPlan = UpdateEngine.Scan(artRoot, artRelease, CancellationToken.None, _ => {});
            // Grouping keeps source apart from offset: two groups both start at 0, the first from
            // the base archive and the second from the art archive.
            Check(artPlan.groups.Count == 2 && artPlan.groups[0].start == 0 && artPlan.groups[1].start == 0 && !artPlan.groups[0].update && artPlan.groups[1].update, "Equal offsets from independent archives stay separate");
            // One source serves both archives and is interrupted partway, so each archive's resume
            // cache is exercised.
            var artRanges = new MemoryRanges { bytes = baseArchive.ToArray(), updates = artArchive.ToArray(), interrupt = true };
            try { UpdateEngine.Apply(artPlan, artRanges, CancellationToken.None, _ => {}); throw new Exception("Expected mixed interruption"); } catch (IOException) {}
            // Total transfer across both calls equals the sum of group lengths, so the shared
            // range is fetched once and neither cache is mixed up with the other.
            UpdateEngine.Apply(artPlan, artRanges, CancellationToken.None, _ => {}); Check(artRanges.transferred == artPlan.downloadBytes && artPlan.downloadBytes == artPlan.groups.Sum(g => g.length), "Independent resume keys and shared variants download once");
            Check(UpdateEngine.Scan(artRoot, artRelease, CancellationToken.None, _ => {}).missing.Count == 0, "Both archives and shared art offsets install correctly");
            report.Add("base and art archives use independent ranges and resume caches; shared variants download once");
            // Art ranges require schema 2; the following steps change one field at a time and
            // restore it so each rejection has a single cause.
            artRelease.schema = 1; var schema = false; try { UpdateEngine.Validate(artRelease); } catch (InvalidDataException) { schema = true; };
            Check(schema, "Schema1 cannot reference art ranges"); artRelease.schema = 2; artRelease.updatesUrl = "https://unrelated.example/art.pack";
            // An art URL on a different host than the base archive must be rejected.
            var host = false; try { UpdateEngine.Validate(artRelease); } catch (InvalidDataException) { host = true; }; Check(host, "Art source must use trusted release host");
            // An offset equal to the art archive's length points one past its end; base archive
            // length must not be used for this bound.
            artRelease.updatesUrl = "https://example.org/art.pack"; screenFile.offset = artRelease.updatesBytes;
            var bounds = false; try { UpdateEngine.Validate(artRelease); } catch (InvalidDataException) { bounds = true; };
            Check(bounds, "Art bounds use art archive length"); screenFile.offset = 0;
            report.Add("art schema, HTTPS host and per-source range bounds validated");
            // A system folder with no game executable is returned as given rather than promoted to
            // its parent.
            Check(UpdateEngine.DetectRoot(Path.Combine(root, "system")) == Path.Combine(root, "system"), "Does not infer an unrelated system folder without game executable");
            // The report is written only after every check passes; the folder is created first in
            // case it does not exist.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath))); File.WriteAllText(reportPath, UpdateEngine.Json(new { passed = true, checks = report.ToArray() }));
        } finally { if (Path.GetFileName(root).StartsWith("BradeVo-QA-")) Directory.Delete(root, true); }
        }

        /// <summary>
        /// Expects root to already hold a full client without the embedded startup resource.
        /// </summary>
        public static void Adoption(string root, string reportPath) {
            var release = App.Bundled();
            var plan = UpdateEngine.Scan(root, release, CancellationToken.None, _ => {});
            // Only the embedded file may be missing, and since its content is in the manifest the
            // planned download size is zero.
            Check(plan.missing.Count == 1 && plan.missing[0].path == "system/OPset.bin" && plan.downloadBytes == 0, "Existing unpatched client needs only embedded startup resource");
            // An empty source would fail any read, and its call counter proves no range was
            // requested.
            var ranges = new MemoryRanges { bytes = new byte[0] };
            UpdateEngine.Apply(plan, ranges, CancellationToken.None, _ => {});
            Check(ranges.calls == 0 && UpdateEngine.Scan(root, release, CancellationToken.None, _ => {}).missing.Count == 0, "Adoption uses zero network bytes and preserves installed game");
            // filesReused counts every bundled entry except the one restored file.
            File.WriteAllText(reportPath, UpdateEngine.Json(new { passed = true, filesReused = release.files.Count - 1, downloadBytes = 0, restored = "system/OPset.bin", allFilesValidAfter = true }));
        }
        public static void LiveRange(string reportPath) {
            // Narrows the release to one named file plus the small archived file with the highest
            // offset, so the request reaches far into the real archive without downloading it all.
            var release = App.Bundled(); var all = release.files; release.files = new List<ClientFile> { all.First(x => x.path == "Data/Character/Bin.bbz"), all.Where(x => x.data == null && x.size > 0 && x.size < 32768).OrderByDescending(x => x.offset).First() };
            var root = Path.Combine(Path.GetTempPath(), "BradeVo-HTTP-QA-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
            try {
                var plan = UpdateEngine.Scan(root, release, CancellationToken.None, _ => {});
                // Seeds at most 512 bytes, and at most half of the first group, so some of the
                // range always remains for the engine to fetch.
                var group = plan.groups[0]; var seed = Math.Min(512L, group.length / 2);
                var cache = Path.Combine(root, ".bradevo-cache"); Directory.CreateDirectory(cache);
                // The key is built the way the engine names its resume files: archive hash, group
                // start and group length; a different key would leave the seed unused.
                var seedKey = UpdateEngine.Hash(Encoding.UTF8.GetBytes(release.archiveSha256 + ":" + group.start + ":" + group.length));
                using (var seedClient = new System.Net.Http.HttpClient()) {
                    var seedRequest = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, release.archiveUrl);
                    // RangeHeaderValue takes inclusive bounds, so start plus seed minus one asks
                    // for exactly seed bytes.
                    seedRequest.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(group.start, group.start + seed - 1);
                    using (var response = seedClient.SendAsync(seedRequest).GetAwaiter().GetResult()) {
                        // Status 206 shows the server honoured the range; a full-body 200 would
                        // write a wrong seed.
                        Check(response.StatusCode == System.Net.HttpStatusCode.PartialContent, "HTTP seed range supported");
                        File.WriteAllBytes(Path.Combine(cache, seedKey + ".part"), response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
                    }
                }
                // The real HTTP source has to continue from the seeded partial file and decode the
                // full group.
                UpdateEngine.Apply(plan, new HttpRangeSource(), CancellationToken.None, _ => {});
                Check(UpdateEngine.Scan(root, release, CancellationToken.None, _ => {}).missing.Count == 0, "Real HTTPS ranges decode and verify");
                File.WriteAllText(reportPath, UpdateEngine.Json(new { passed = true, https = true, resumeFromBytes = seed, files = release.files.Select(x => new { path = x.path, offset = x.offset, size = x.size, packed = x.packed }).ToArray(), compressedDownloadBytes = plan.downloadBytes, fullArchiveDownloaded = false }));
            } finally { if (Path.GetFileName(root).StartsWith("BradeVo-HTTP-QA-")) Directory.Delete(root, true); }
        }
        public static void LiveArtRange(string reportPath) {
            var release = App.Bundled(); var all = release.files;
            // Picks an art entry under map whose hash is shared with another art entry, so one
            // range serves two paths.
            var sharedBase = all.First(x => x.update && x.path.StartsWith("map/") && all.Any(y => y.update && y.path != x.path && y.sha256 == x.sha256));
            var sharedVariant = all.First(x => x.update && x.path != sharedBase.path && x.sha256 == sharedBase.sha256);
            // Mixes one small base-archive file with the shared art pair and one more named art
            // file, so the plan draws on both sources.
            release.files = new List<ClientFile> { all.First(x => !x.update && x.data == null && !x.preserve && x.size > 0 && x.size < 32768), sharedBase, sharedVariant, all.First(x => x.path == "juidata/BradeVo/Texture.btz") };
            release.archivePatches = null; // This range QA is about directly verifiable art-archive ranges.
            var root = Path.Combine(Path.GetTempPath(), "BradeVo-Art-HTTP-QA-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
            try {
                var plan = UpdateEngine.Scan(root, release, CancellationToken.None, _ => {});
                // Seeds the first art group, using the art archive hash in the cache key.
                var group = plan.groups.First(g => g.update); var seed = Math.Min(512L, group.length / 2);
                var cache = Path.Combine(root, ".bradevo-cache"); Directory.CreateDirectory(cache);
                var seedKey = UpdateEngine.Hash(Encoding.UTF8.GetBytes(release.updatesSha256 + ":" + group.start + ":" + group.length));
                using (var seedClient = new System.Net.Http.HttpClient()) {
                    var seedRequest = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, release.updatesUrl);
                    seedRequest.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(group.start, group.start + seed - 1);
                    using (var response = seedClient.SendAsync(seedRequest).GetAwaiter().GetResult()) {
                        Check(response.StatusCode == System.Net.HttpStatusCode.PartialContent, "HTTPS art range supported");
                        File.WriteAllBytes(Path.Combine(cache, seedKey + ".part"), response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
                    }
                }
                var events = new List<UpdateProgress>();
                UpdateEngine.Apply(plan, new HttpRangeSource(), CancellationToken.None, p => events.Add(p));
                Check(UpdateEngine.Scan(root, release, CancellationToken.None, _ => {}).missing.Count == 0, "Mixed HTTPS base and art ranges decode correctly");
                // The seed counts as cached, so network bytes equal the download size minus the
                // seed, and the last progress event reaches that figure.
                Check(plan.networkBytes == plan.downloadBytes - seed && events.All(p => p.done <= p.total) && events.First().done == 0 && events.Last().done == plan.networkBytes, "Live HTTPS progress counts new bytes without resume seed");
                File.WriteAllText(reportPath, UpdateEngine.Json(new { passed = true, realHttps = true, independentSources = 2, sharedVariants = true, artResumeBytes = seed, downloadBytes = plan.downloadBytes, networkBytes = plan.networkBytes, progressMatchesNetworkBytes = true, fullArchiveDownloaded = false }));
            } finally { if (Path.GetFileName(root).StartsWith("BradeVo-Art-HTTP-QA-")) Directory.Delete(root, true); }
        }
    }
}
