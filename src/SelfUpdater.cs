/*
 * Checks for, verifies and installs a newer launcher, and applies a described byte patch to the
 * game's launch executable. Check downloads a signed release document, and Verify checks its RSA
 * signature and field rules. Check then fetches the zip, extracts BradeVo.exe into a per-version
 * folder and starts it with --replace-launcher. That child runs Replace, which re-verifies the
 * saved document, signals the parent through the named event "Local\BradeVo-Update-<parent pid>",
 * waits for the parent to exit and swaps the executable in. StartupPatch.Prepare edits a copy of
 * the game executable using a document loaded through App.Resource, then swaps the copy in with a
 * backup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Serialization;
using System.Reflection;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Web;
using System.Threading;
using System.Text.RegularExpressions;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.IO.Compression;
using System.Linq;

namespace BradeVo
{
    /// <summary>
    /// Release description read from the signed payload; Verify enforces the ranges and formats of
    /// these fields before any is used.
    /// </summary>
    public class LauncherRelease
    {
        public int schema;
        public string version;
        public string zipUrl;
        public string zipSha256;
        public string exeSha256;
        public long zipBytes;
        public long exeBytes;
    }

    public static class SelfUpdater
    {
        public static readonly string Endpoint = App.Server + "/launcher/launcher-stable.json";

        /// <summary>
        /// Parses the outer JSON for base64 payload and signature, checks an RSA SHA-256 signature
        /// over the decoded payload bytes with App.PublicKey, and only then parses the payload as a
        /// LauncherRelease. Any failure throws, so callers never receive an unchecked release.
        /// </summary>
        public static LauncherRelease Verify(byte[] bytes)
        {
            // The size cap is applied before any parsing and matches the 65536-byte response
            // buffer limit in Check.
            if (bytes.Length > 65536) throw new InvalidDataException("Неверное обновление лаунчера.");
            var serializer = new JavaScriptSerializer();
            var signed = serializer.Deserialize<SignedDocument>(Encoding.UTF8.GetString(bytes));
            var payload = Convert.FromBase64String(signed.payload);
            var signature = Convert.FromBase64String(signed.signature);
            using (var rsa = new RSACryptoServiceProvider())
            {
                // The key is loaded from App.PublicKey for this call only and is not persisted in
                // the key container.
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(App.PublicKey);
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("Подпись обновления лаунчера недействительна.");
            }
            var r = serializer.Deserialize<LauncherRelease>(Encoding.UTF8.GetString(payload));
            Version v;
            Uri u;
            // The version must print back unchanged: "1.4.2" passes, while "01.4.2" parses but
            // prints "1.4.2" and is rejected. Then zipUrl must equal the fixed download address
            // exactly, the zip must be 1 byte to 8 MiB, the exe 1 byte to 16 MiB, and both hashes
            // must be 64 lowercase hex digits.
            if (r == null || r.schema != 1 || !Version.TryParse(r.version, out v) || v.ToString() != r.version || !Uri.TryCreate(r.zipUrl, UriKind.Absolute, out u) || r.zipUrl != App.Server + "/downloads/BradeVo-Launcher.zip" || r.zipBytes < 1 || r.zipBytes > 8388608 || r.exeBytes < 1 || r.exeBytes > 16777216
                || !Regex.IsMatch(r.zipSha256 ?? "", "^[a-f0-9]{64}$") || !Regex.IsMatch(r.exeSha256 ?? "", "^[a-f0-9]{64}$"))
                throw new InvalidDataException("Неверное обновление лаунчера.");
            return r;
        }

        /// <summary>
        /// No escaping is done, so a path that contains a double quote is refused rather than
        /// allowed to split the command-line argument.
        /// </summary>
        private static string Quote(string s)
        {
            if (s.IndexOf('"') >= 0) throw new IOException("Недопустимый путь.");
            return "\"" + s + "\"";
        }

        /// <summary>
        /// Returns false when the server can't be reached or the release is not newer. Returns true
        /// only after the started launcher has signalled it is ready. Invalid or corrupt data
        /// throws, and cancellation rethrows only when this token asked for it.
        /// </summary>
        public static bool Check(CancellationToken token, Action<UpdateProgress> progress, string proof = null)
        {
            byte[] signedBytes;
            try
            {
                // Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode and
                // counts as no update.
                using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
                using (var client = new HttpClient(handler))
                {
                    client.Timeout = TimeSpan.FromSeconds(12);
                    // A larger response makes the read fail, which lands in the
                    // HttpRequestException catch and returns false.
                    client.MaxResponseContentBufferSize = 65536;
                    client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                    using (var response = client.GetAsync(Endpoint, token).GetAwaiter().GetResult())
                    {
                        response.EnsureSuccessStatusCode();
                        signedBytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    }
                }
            }
            catch (HttpRequestException) { return false; }
            catch (OperationCanceledException) { if (token.IsCancellationRequested) throw; return false; }
            // Verification errors are not caught here, so a bad signature surfaces as an error
            // instead of looking like "no update".
            var release = Verify(signedBytes);
            // Only releases strictly newer than this launcher are installed.
            if (new Version(release.version) <= new Version(App.Version)) return false;
            // Each version gets its own folder; Replace later requires the new executable to run
            // from exactly this path.
            var dir = Path.Combine(App.SettingsDir, "launcher-update", release.version);
            UpdateEngine.NoLinks(dir); Directory.CreateDirectory(dir);
            // The partial file is named by its expected hash, so a different release never shares
            // it.
            var zip = Path.Combine(dir, release.zipSha256 + ".part");
            UpdateEngine.NoLinks(zip);
            var downloader = new HttpRangeSource();
            var rel = new Release { archiveUrl = release.zipUrl, archiveBytes = release.zipBytes, archiveSha256 = release.zipSha256 };
            // One range from offset 0 covering zipBytes fetches the whole archive through the game
            // updater's downloader.
            downloader.Download(rel, new RangeGroup { start = 0, length = release.zipBytes }, zip, token, n => progress(new UpdateProgress { text = "Обновляем лаунчер", done = n, total = release.zipBytes }));
            // A zip that fails the hash is deleted so the next attempt starts clean.
            if (UpdateEngine.Hash(zip) != release.zipSha256) { File.Delete(zip); throw new InvalidDataException("Обновление лаунчера повреждено. Текущая версия сохранена."); }
            var stage = Path.Combine(dir, "BradeVo.exe"); var stagePart = stage + ".new"; var meta = Path.Combine(dir, "channel.json");
            UpdateEngine.NoLinks(stage); UpdateEngine.NoLinks(stagePart); UpdateEngine.NoLinks(meta);
            using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
            {
                var entries = archive.Entries.Where(e => e.FullName.Equals("BradeVo.exe", StringComparison.OrdinalIgnoreCase)).ToArray();
                // Exactly one BradeVo.exe entry, in any letter case, is accepted, and its recorded
                // size must match the signed one.
                if (entries.Length != 1 || entries[0].Length != release.exeBytes) throw new InvalidDataException("Неверный состав обновления лаунчера.");
                using (var input = entries[0].Open()) using (var output = File.Create(stagePart))
                {
                    var buf = new byte[65536]; long total = 0; int n;
                    // Bytes are counted while copying, so extraction stops at exeBytes even if the
                    // archive header understates the size.
                    while ((n = input.Read(buf, 0, buf.Length)) > 0) { token.ThrowIfCancellationRequested(); total += n; if (total > release.exeBytes) throw new InvalidDataException("Неверный размер обновления."); output.Write(buf, 0, n); }
                    // Flush(true) pushes the data to disk before the file is hashed and copied.
                    output.Flush(true);
                }
            }
            // The hash is checked on the .new file, so stage is only written from content that
            // matched exeSha256.
            if (UpdateEngine.Hash(stagePart) != release.exeSha256) throw new InvalidDataException("Файл нового лаунчера не прошёл проверку.");
            // The raw signed bytes are saved as channel.json so the child process can re-run
            // Verify on the same document.
            File.Copy(stagePart, stage, true); File.Delete(stagePart); File.WriteAllBytes(meta, signedBytes);
            var exe = Assembly.GetExecutingAssembly().Location;
            // Arguments are this process id, this executable's path, the document path and, if
            // given, the proof, in the order Replace expects them.
            var si = new ProcessStartInfo(stage, "--replace-launcher " + Process.GetCurrentProcess().Id + " " + Quote(exe) + " " + Quote(meta) + (proof == null ? "" : " " + Quote(proof)))
            { WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true };
            // RunAsInvoker makes Windows start the new process at the caller's privilege level
            // instead of prompting for elevation.
            si.EnvironmentVariables["__COMPAT_LAYER"] = "RunAsInvoker";
            // The manual-reset event is created before the child starts so its OpenExisting
            // succeeds. Without a Set within 15 seconds the update is abandoned and this launcher
            // keeps running.
            using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\BradeVo-Update-" + Process.GetCurrentProcess().Id))
            {
                Process.Start(si);
                if (!ready.WaitOne(15000)) throw new IOException("Новый лаунчер не подтвердил готовность. Текущая версия сохранена.");
            }
            return true;
        }

        /// <summary>
        /// Runs inside the staged copy started by Check. target is the installed launcher path and
        /// channel is the saved signed document.
        /// </summary>
        public static void Replace(int parentId, string target, string channel, string proof)
        {
            var exe = Assembly.GetExecutingAssembly().Location;
            // Full paths are needed so the case-insensitive comparisons below aren't fooled by
            // relative or differently written paths.
            target = Path.GetFullPath(target); channel = Path.GetFullPath(channel);
            var release = Verify(File.ReadAllBytes(channel));
            var expectedDir = Path.GetFullPath(Path.Combine(App.SettingsDir, "launcher-update", release.version));

            // Accepts only this layout: running from the version folder named by the signed
            // document, reading that folder's channel.json, targeting a different file named
            // BradeVo.exe, with this file's hash and size matching the release, and built as that
            // same version.
            if (!Path.GetDirectoryName(exe).Equals(expectedDir, StringComparison.OrdinalIgnoreCase)
                || !channel.Equals(Path.Combine(expectedDir, "channel.json"), StringComparison.OrdinalIgnoreCase)
                || !Path.GetFileName(target).Equals("BradeVo.exe", StringComparison.OrdinalIgnoreCase)
                || target.Equals(exe, StringComparison.OrdinalIgnoreCase)
                || UpdateEngine.Hash(exe) != release.exeSha256 || new FileInfo(exe).Length != release.exeBytes
                || release.version != App.Version)
                throw new IOException("Проверка установки лаунчера не прошла.");

            UpdateEngine.NoLinks(target); UpdateEngine.NoLinks(channel);
            using (var parent = Process.GetProcessById(parentId))
            {
                // The parent must be the launcher at target; otherwise no event is set and nothing
                // is replaced.
                if (!parent.MainModule.FileName.Equals(target, StringComparison.OrdinalIgnoreCase)) throw new IOException("Другой процесс запуска.");
                // Setting the event releases the parent's WaitOne in Check, which lets it return
                // true.
                using (var ready = EventWaitHandle.OpenExisting("Local\\BradeVo-Update-" + parentId)) ready.Set();
                // The replacement must wait for the old process to exit, or the target file would
                // still be in use.
                if (!parent.WaitForExit(30000)) throw new IOException("Прежний лаунчер ещё открыт.");
            }
            var stage = target + ".update-new"; var backup = target + ".previous";
            UpdateEngine.NoLinks(stage); UpdateEngine.NoLinks(backup);
            // The executable is copied next to target first and hashed again there, so only a
            // verified copy is swapped in.
            File.Copy(exe, stage, true);
            if (UpdateEngine.Hash(stage) != release.exeSha256) throw new IOException("Копирование лаунчера не прошло проверку.");
            // File.Replace keeps the old launcher as .previous; if no launcher exists yet, the
            // copy is simply moved in.
            if (File.Exists(target)) File.Replace(stage, target, backup); else File.Move(stage, target);
            // The window is hidden only when a proof is passed on.
            var si = new ProcessStartInfo(target, proof == null ? "" : "--self-update-proof " + Quote(proof)) { WorkingDirectory = Path.GetDirectoryName(target), UseShellExecute = false, CreateNoWindow = proof != null };
            si.EnvironmentVariables["__COMPAT_LAYER"] = "RunAsInvoker";
            Process.Start(si);
        }
    }

    /// <summary>
    /// One in-place edit: bytes at offset must equal base64 before, and are overwritten with base64
    /// after.
    /// </summary>
    public class BinaryEdit
    {
        public long offset;
        public string before;
        public string after;
    }

    /// <summary>
    /// A known alternative starting file, with its own length, edit list and backup name.
    /// </summary>
    public class StartupPatchVariant
    {
        public string sha256;
        public long length;
        public List<BinaryEdit> edits;
        public string backup;
    }

    public class StartupPatchDocument
    {
        public string originalSha256;
        public string patchedSha256;
        public long originalLength;
        public long patchedLength;
        public List<BinaryEdit> edits;
        public string previousSha256;
        public long previousLength;
        public List<BinaryEdit> previousEdits;
        public string previousBackup;
        public List<StartupPatchVariant> variants;
    }

    public static class StartupPatch
    {
        /// <summary>
        /// Parsed again on every call; nothing is cached.
        /// </summary>
        private static StartupPatchDocument Document()
        {
            return new JavaScriptSerializer().Deserialize<StartupPatchDocument>(Encoding.UTF8.GetString(App.Resource("frame-timer-patch.json")));
        }
        /// <summary>
        /// True when the release expects the patched hash and the file on disk matches either the
        /// previous build or a listed variant.
        /// </summary>
        public static bool IsPrevious(string hash, Release release)
        {
            var spec = Document(); return release.launchExecutableSha256 == spec.patchedSha256 && (hash == spec.previousSha256 || (spec.variants != null && spec.variants.Exists(v => v.sha256 == hash)));
        }
        /// <summary>
        /// Checks up to eight names. A name is used if it is free or already holds a file with the
        /// same hash. Example: if legacyName holds a different file, the next name is
        /// Asda2.before-&lt;first 16 hash chars&gt;.exe, and later tries add an 8-character random
        /// suffix.
        /// </summary>
        private static string BackupTarget(string cache, string legacyName, string sourceHash)
        {
            var candidate = Path.Combine(cache, legacyName);
            for (int i = 0; i < 8; i++)
            {
                UpdateEngine.NoLinks(candidate);
                bool exists = File.Exists(candidate); bool folder = Directory.Exists(candidate);
                if ((!exists && !folder) || (exists && UpdateEngine.Hash(candidate) == sourceHash)) return candidate;
                string suffix = i == 0 ? "" : "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                candidate = Path.Combine(cache, "Asda2.before-" + sourceHash.Substring(0, 16) + suffix + ".exe");
            }
            throw new IOException("Не удалось подготовить отдельную резервную копию запуска. Файлы игры не изменены.");
        }

        /// <summary>
        /// Returns the hash the launch executable should have. It does nothing if the file already
        /// matches, and otherwise patches it from the original, previous or a variant starting
        /// state.
        /// </summary>
        public static string Prepare(string root, Release release, ClientFile entry)
        {
            var path = UpdateEngine.Target(root, entry.path);
            // The release's launch hash takes priority; the manifest entry's hash is the fallback.
            var patched = release.launchExecutableSha256 ?? entry.sha256; var actual = UpdateEngine.Hash(path);
            if (actual == patched) return patched;
            var spec = Document(); bool previous = actual == spec.previousSha256;
            var variant = spec.variants == null ? null : spec.variants.Find(v => v.sha256 == actual);
            // The starting state is chosen in this order: matching variant first, then the
            // previous build, then the original. Length, edits and backup name all follow that
            // choice.
            long expectedLength = variant != null ? variant.length : (previous ? spec.previousLength : spec.originalLength);
            var expectedEdits = variant != null ? variant.edits : (previous ? spec.previousEdits : spec.edits);
            // Refuses unless both expected hashes match the document, the current file is a known
            // starting state, and its length matches.
            if (patched != spec.patchedSha256 || entry.sha256 != spec.originalSha256 || (!previous && variant == null && actual != spec.originalSha256) || new FileInfo(path).Length != expectedLength || expectedEdits == null)
                throw new IOException("Файл запуска изменился. Используйте актуальный лаунчер и повторите проверку клиента.");

            // The patch writes separate regions in place; forcing the game
            // closed before editing is safer than asking Windows to track a long
            // replacement against a process holding that executable open.
            UpdateEngine.EnsureGameClosed(root);
            var cache = Path.Combine(root, ".bradevo-cache"); UpdateEngine.NoLinks(cache); Directory.CreateDirectory(cache);
            var backupName = variant != null ? variant.backup : (previous ? spec.previousBackup ?? "Asda2.before-quest-tracker.exe" : "Asda2.before-frame-timer.exe");
            // Only a bare file name is accepted, so the backup stays inside the cache folder.
            if (string.IsNullOrEmpty(backupName) || Path.GetFileName(backupName) != backupName) throw new InvalidDataException("Неверное имя резервной копии.");
            // A random work name keeps two runs from writing to the same temporary file.
            var work = Path.Combine(cache, "frame-timer-" + Guid.NewGuid().ToString("N") + ".new");
            var backup = BackupTarget(cache, backupName, actual);
            try
            {
                File.Copy(path, work);
                using (var stream = new FileStream(work, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    // floor rises past each edit, so edits must be in ascending order and must not
                    // overlap.
                    long floor = 0;
                    foreach (var edit in expectedEdits)
                    {
                        var before = Convert.FromBase64String(edit.before); var after = Convert.FromBase64String(edit.after);
                        // Size-changing edits are allowed only at end of file. Example: with
                        // expectedLength 1000, an edit at offset 1000 with empty before and 16
                        // bytes of after appends data, and needs patchedLength of at least 1016.
                        if (edit.offset < floor || edit.offset < 0 || edit.offset > expectedLength || edit.offset + before.Length > expectedLength || (before.Length != after.Length && edit.offset != expectedLength) || edit.offset + after.Length > spec.patchedLength) throw new InvalidDataException("Неверное исправление клиента.");
                        stream.Position = edit.offset;
                        var old = new byte[before.Length];
                        // Every edit first checks the existing bytes, so an unknown build fails
                        // before anything is replaced.
                        if (stream.Read(old, 0, old.Length) != old.Length || !old.SequenceEqual(before)) throw new InvalidDataException("Версия клиента отличается.");
                        stream.Position = edit.offset; stream.Write(after, 0, after.Length);
                        floor = edit.offset + before.Length;
                    }
                    // Sets the final length, which truncates or extends the copy to patchedLength
                    // before hashing.
                    stream.SetLength(spec.patchedLength); stream.Flush(true);
                }
                if (UpdateEngine.Hash(work) != patched) throw new InvalidDataException("Проверка исправления клиента не прошла.");
                // The game is checked again and the source is rehashed, because either could have
                // changed while the copy was being edited.
                UpdateEngine.EnsureGameClosed(root);
                if (UpdateEngine.Hash(path) != actual) throw new IOException("Файл запуска изменился во время подготовки.");
                // The original file goes to the backup in the same step that puts the patched copy
                // in place. The finally block removes the work file whenever it is left behind.
                File.Replace(work, path, backup);
            }
            finally { if (File.Exists(work)) File.Delete(work); }
            return patched;
        }
    }

    public class ArchivePatchEntry
    {
        public string path;
        public string patchPath;
        public string prefixSha256;
        public string targetSha256;
        public long prefixBytes;
        public long targetBytes;
        public List<string> acceptedSha256;
    }
}
