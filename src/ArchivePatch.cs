/*
 * Upgrades selected game archives in place by keeping a verified leading slice of the installed
 * file and appending a downloaded tail. Validate checks every archivePatches entry against the
 * release file list. Prepare repeats that check, then holds a per-folder mutex while it builds
 * each new archive in a cache folder and verifies it. Only after every replacement is built does
 * it swap them in with File.Replace, keeping the originals as backups so a failure midway can copy
 * them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace BradeVo
{
    public static class ArchivePatch
    {
        /// <summary>
        /// Cap of 1 GiB (2^30 bytes) on a downloaded tail; Validate rejects any entry whose
        /// artifact is larger.
        /// </summary>
        public const long MaxPatchBytes = 1L << 30;

        /// <summary>
        /// Case-insensitive lookup by client path; returns null when the release has no patch list
        /// or no entry matches.
        /// </summary>
        public static ArchivePatchEntry Find(Release release, string path)
        {
            if (release.archivePatches == null) return null;
            return release.archivePatches.FirstOrDefault(x => x.path.Equals(path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only 64 lowercase hex characters pass, the form HashText produces, so hashes can later
        /// be compared with plain string equality.
        /// </summary>
        static bool HashPattern(string value)
        {
            return value != null && Regex.IsMatch(value, "^[a-f0-9]{64}$");
        }

        /// <summary>
        /// Patchable archives are Data/Character/Bin.bbz, any .btz or .bnz under Data/Character/,
        /// and a fixed set of NPC, Mob and UI archives, all compared without case.
        /// </summary>
        static bool SupportedArchive(string path)
        {
            if (path.Equals("Data/Character/Bin.bbz", StringComparison.OrdinalIgnoreCase)) return true;
            if (path.StartsWith("Data/Character/", StringComparison.OrdinalIgnoreCase)
                && (path.EndsWith(".btz", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".bnz", StringComparison.OrdinalIgnoreCase))) return true;
            return new[] {
                "Data/NPC/Model/NpcModel.bnz", "Data/NPC/Motion/NpcMotion.baz", "Data/NPC/Texture/Texture.btz",
                "Data/NPC/Image/Texture.btz", "juidata/sIcon/Texture.btz", "juidata/Image/Texture.btz", "Data/Mob/Model/MobModel.bnz",
                "Data/Mob/motion/MobMotion.baz", "Data/Mob/Texture/Texture.btz"
            }.Contains(path, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws InvalidDataException on the first failing entry and allows at most 16 entries.
        /// Target and tail must both be listed in release.files and not preserved; SingleOrDefault
        /// throws if a path is listed twice. Sizes must fit: with file.size 1000, prefixBytes 800
        /// and targetBytes 1200, the artifact must be exactly 400 bytes. The 1 to 128 accepted
        /// source hashes must include the file's listed hash.
        /// </summary>
        public static void Validate(Release release)
        {
            if (release.archivePatches == null) return;
            if (release.archivePatches.Count > 16) throw new InvalidDataException("Слишком много изменений ресурсов.");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in release.archivePatches)
            {
                UpdateEngine.ValidRelative(p.path);
                UpdateEngine.ValidRelative(p.patchPath);
                var file = release.files.SingleOrDefault(f => f.path.Equals(p.path, StringComparison.OrdinalIgnoreCase));
                var artifact = release.files.SingleOrDefault(f => f.path.Equals(p.patchPath, StringComparison.OrdinalIgnoreCase));
                // seen.Add returns false for a path already seen, so a second entry for the same
                // archive fails the whole release.
                if (seen.Add(p.path) && file != null && artifact != null && !file.preserve && !artifact.preserve && SupportedArchive(p.path)
                    && p.path != p.patchPath && p.prefixBytes > 0 && p.prefixBytes <= file.size && p.targetBytes > p.prefixBytes && p.targetBytes <= 2147483648L
                    && artifact.size == p.targetBytes - p.prefixBytes && artifact.size <= MaxPatchBytes
                    && HashPattern(p.prefixSha256) && HashPattern(p.targetSha256) && p.acceptedSha256 != null
                    && p.acceptedSha256.Count >= 1 && p.acceptedSha256.Count <= 128 && !p.acceptedSha256.Any(h => !HashPattern(h))
                    && p.acceptedSha256.Contains(file.sha256))
                {
                    continue;
                }
                throw new InvalidDataException("Неверное изменение ресурсов игры.");
            }
        }

        /// <summary>
        /// A file counts as valid both before patching (an accepted source hash) and after it
        /// (targetSha256); files with no entry return false.
        /// </summary>
        public static bool Accepts(Release release, ClientFile file, string hash)
        {
            var p = Find(release, file.path);
            return p != null && (hash == p.targetSha256 || p.acceptedSha256.Contains(hash));
        }

        /// <summary>
        /// Copies exactly bytes from input in 128 KiB chunks, skipping the write when output is
        /// null, and hashes each chunk. Throws EndOfStreamException if input ends early, and
        /// finalizes the hash so the caller can read hash.Hash.
        /// </summary>
        static void CopyPrefix(Stream input, Stream output, long bytes, HashAlgorithm hash, CancellationToken token)
        {
            var buffer = new byte[1 << 17];
            long remaining = bytes;
            while (remaining > 0)
            {
                token.ThrowIfCancellationRequested();
                int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (read == 0) throw new EndOfStreamException("Файл ресурсов обрезан.");
                if (output != null) output.Write(buffer, 0, read);
                hash.TransformBlock(buffer, 0, read, buffer, 0);
                remaining -= read;
            }
            hash.TransformFinalBlock(new byte[0], 0, 0);
        }

        static string HashText(byte[] hash) { return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(); }

        public static void Prepare(string root, Release release, CancellationToken token, Action<string> status = null)
        {
            Validate(release);
            if (release.archivePatches == null || release.archivePatches.Count == 0) return;
            using (var mutex = new Mutex(false, UpdateEngine.MutexName(root)))
            {
                bool owns = false;
                try
                {
                    // WaitOne(0) does not wait, so a second window fails at once; an
                    // AbandonedMutexException still grants ownership, so a crashed earlier run
                    // does not lock the folder.
                    try { owns = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { owns = true; }
                    if (!owns) throw new IOException("Эта папка уже обновляется в другом окне лаунчера.");
                    UpdateEngine.EnsureGameClosed(root);
                    var cache = Path.Combine(root, ".bradevo-cache");
                    UpdateEngine.NoLinks(cache);
                    Directory.CreateDirectory(cache);
                    // Targets already hashing to targetSha256 are skipped, so a rerun after
                    // success changes nothing.
                    var pending = release.archivePatches.Where(p => !File.Exists(UpdateEngine.Target(root, p.path))
                        || UpdateEngine.Hash(UpdateEngine.Target(root, p.path)) != p.targetSha256).ToArray();
                    // Needs the full target sizes plus 64 MiB: targets of 300 MiB and 500 MiB
                    // require 864 MiB free on root's drive.
                    long needed = pending.Sum(p => p.targetBytes);
                    if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < needed + (64L << 20))
                        throw new IOException("Недостаточно свободного места для безопасного обновления.");

                    var prepared = new List<Tuple<ArchivePatchEntry, string, string>>();
                    var backups = new List<Tuple<string, string>>();
                    // A UTC timestamp down to ten-millionths of a second gives each run its own
                    // backup folder; Prepare leaves it in place.
                    var backup = Path.Combine(cache, "resources-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff"));
                    UpdateEngine.NoLinks(backup);
                    try
                    {
                        try
                        {
                            foreach (var p in pending)
                            {
                                token.ThrowIfCancellationRequested();
                                if (status != null) status("Обновляем модели и материалы");
                                var target = UpdateEngine.Target(root, p.path);
                                var artifactPath = UpdateEngine.Target(root, p.patchPath);
                                var artifact = release.files.Single(f => f.path.Equals(p.patchPath, StringComparison.OrdinalIgnoreCase));
                                // Source and downloaded tail are both checked against the manifest
                                // before any output is written.
                                if (!File.Exists(target) || !p.acceptedSha256.Contains(UpdateEngine.Hash(target))
                                    || new FileInfo(target).Length < p.prefixBytes)
                                    throw new IOException("Файлы ресурсов отличаются. Повторите проверку клиента.");
                                if (!File.Exists(artifactPath) || new FileInfo(artifactPath).Length != artifact.size || UpdateEngine.Hash(artifactPath) != artifact.sha256)
                                    throw new InvalidDataException("Файл обновления повреждён. Повторите проверку клиента.");

                                var replacement = Path.Combine(cache, "resource-" + Guid.NewGuid().ToString("N") + ".new");
                                UpdateEngine.NoLinks(replacement);
                                // Recorded before the temp file is created, so the finally block
                                // deletes it even if building fails partway; Item3 is the source
                                // hash used later to detect changes.
                                prepared.Add(Tuple.Create(p, replacement, UpdateEngine.Hash(target)));
                                using (var input = File.OpenRead(target))
                                using (var output = new FileStream(replacement, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                using (var hash = SHA256.Create())
                                {
                                    // Hashing the kept prefix catches a source whose first
                                    // prefixBytes differ from what the tail was built against.
                                    CopyPrefix(input, output, p.prefixBytes, hash, token);
                                    if (HashText(hash.Hash) != p.prefixSha256)
                                        throw new InvalidDataException("Не прошла проверка исходных ресурсов.");
                                    using (var append = File.OpenRead(artifactPath))
                                    {
                                        var buffer = new byte[1 << 17];
                                        int read;
                                        while ((read = append.Read(buffer, 0, buffer.Length)) > 0)
                                        {
                                            token.ThrowIfCancellationRequested();
                                            output.Write(buffer, 0, read);
                                        }
                                    }
                                    output.Flush(true);
                                }
                                // Rereads the finished file to confirm total length and full hash
                                // before anything is swapped.
                                if (new FileInfo(replacement).Length != p.targetBytes || UpdateEngine.Hash(replacement) != p.targetSha256)
                                    throw new InvalidDataException("Не прошла проверка новых ресурсов.");
                            }
                            // Nothing is replaced until every archive is built, and the game check
                            // is repeated just before swapping.
                            token.ThrowIfCancellationRequested();
                            UpdateEngine.EnsureGameClosed(root);
                            foreach (var item in prepared)
                            {
                                var target = UpdateEngine.Target(root, item.Item1.path);
                                // A target whose hash changed since building aborts here, and the
                                // catch block rolls back earlier swaps.
                                if (UpdateEngine.Hash(target) != item.Item3) throw new IOException("Файлы игры изменились во время обновления.");
                                var copy = Path.Combine(backup, item.Item1.path.Replace('/', Path.DirectorySeparatorChar));
                                UpdateEngine.NoLinks(copy);
                                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                                // Moves the new archive over the target and keeps the old one in
                                // the backup folder under its relative path.
                                File.Replace(item.Item2, target, copy);
                                backups.Add(Tuple.Create(target, copy));
                            }
                        }
                        catch
                        {
                            // Restores swapped files in reverse order, then rethrows; entries not
                            // yet swapped are untouched.
                            foreach (var item in backups.AsEnumerable().Reverse()) File.Copy(item.Item2, item.Item1, true);
                            throw;
                        }
                    }
                    finally
                    {
                        // Deletes leftover temp files; after File.Replace a swapped file's temp
                        // path no longer exists.
                        foreach (var item in prepared) if (File.Exists(item.Item2)) File.Delete(item.Item2);
                    }
                }
                finally { if (owns) mutex.ReleaseMutex(); }
            }
        }
    }
}
