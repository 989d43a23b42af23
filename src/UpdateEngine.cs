/*
 * Checks a signed release list and installs the client files it names into a chosen folder. Verify
 * checks an RSA SHA-256 signature over a base64 payload, then deserializes and validates the
 * release from those same bytes. Scan compares each listed file in the install root by size and
 * SHA-256, collects the missing ones, and groups their compressed byte ranges into download
 * groups. Apply holds a per-folder named mutex while ApplyCore downloads each group through
 * IRangeSource into a cache part file, inflates and hash-checks every entry into a staged file,
 * and then moves the staged files into place with backups, restoring them if a placement fails.
 * ValidRelative, Target and NoLinks keep every write inside the root and away from reparse points.
 * The expected order is Verify, then Scan, then Apply with the plan that Scan returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace BradeVo {
public static class UpdateEngine {
  public static readonly string Endpoint = App.Server + "/launcher/stable.json";
  [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
  [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
  /// <summary>
  /// Opens a handle to the process and asks the kernel for its full image path. If the handle
  /// cannot be opened or the query fails, it falls back to MainModule.FileName, which can throw for
  /// processes the caller cannot inspect; EnsureGameClosed turns any such exception into a
  /// close-the-game error.
  /// </summary>
  private static string ExecutablePath(Process process) {
    IntPtr handle = OpenProcess(0x1000, false, process.Id);
    if (handle != IntPtr.Zero) {
      try {
        StringBuilder name = new StringBuilder(4096);
        // size is in/out: it carries the buffer capacity in and the number of characters written
        // back out.
        int size = name.Capacity;
        if (QueryFullProcessImageName(handle, 0, name, ref size)) return name.ToString();
      } finally { CloseHandle(handle); }
    }
    return process.MainModule.FileName;
  }
  public static string Json(object obj) { return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Serialize(obj); }
  /// <summary>
  /// The envelope is JSON holding a base64 payload and a base64 signature. The signature covers the
  /// raw payload bytes, and the release is deserialized only from those verified bytes.
  /// </summary>
  public static Release Verify(byte[] envelope, string publicKey) {
    // The 16 MiB cap is checked before any parsing or base64 decoding.
    if (envelope.Length > 16 * 1024 * 1024) throw new InvalidDataException("Слишком большой список обновлений.");
    SignedDocument document = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Deserialize<SignedDocument>(Encoding.UTF8.GetString(envelope));
    byte[] raw = Convert.FromBase64String(document.payload);
    byte[] signature = Convert.FromBase64String(document.signature);
    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
      // Keeps the imported public key from being stored in a persistent key container.
      rsa.PersistKeyInCsp = false;
      rsa.FromXmlString(publicKey);
      if (!rsa.VerifyData(raw, CryptoConfig.MapNameToOID("SHA256"), signature))
        throw new InvalidDataException("Подпись обновления недействительна. Файлы игры не изменены.");
    }
    // Validation runs after the signature check, so a correctly signed but malformed list is still
    // rejected.
    Release release = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Deserialize<Release>(Encoding.UTF8.GetString(raw));
    Validate(release);
    return release;
  }
  /// <summary>
  /// Rejects the whole release on the first bad field. The release needs schema 1 or 2, a version
  /// of 1 to 80 characters drawn from letters, digits, dot, underscore and hyphen, 1 to 30000
  /// files, and archiveBytes above 0 and at most 20 GiB.
  /// </summary>
  public static void Validate(Release release) {
    if (release == null || (release.schema != 1 && release.schema != 2) || !Regex.IsMatch(release.version ?? "", "^[A-Za-z0-9._-]{1,80}$") || release.files == null || release.files.Count == 0 || release.files.Count > 30000 || release.archiveBytes <= 0 || release.archiveBytes > 21474836480L) throw new InvalidDataException("Неверный список обновлений.");
    Uri uri;
    if (!Uri.TryCreate(release.archiveUrl, UriKind.Absolute, out uri) || uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo)) throw new InvalidDataException("Неверный список обновлений.");
    if (!HashPattern(release.archiveSha256)) throw new InvalidDataException("Не указан хеш архива.");
    // A separate updates package is allowed only in schema 2, must use https on the same host as
    // archiveUrl, and needs its own hash and a size within the same 20 GiB bound.
    if (release.updatesUrl != null) {
      Uri updates;
      if (release.schema != 2 || !Uri.TryCreate(release.updatesUrl, UriKind.Absolute, out updates) || updates.Scheme != "https" || !string.IsNullOrEmpty(updates.UserInfo) || updates.Host != uri.Host || !HashPattern(release.updatesSha256) || release.updatesBytes <= 0 || release.updatesBytes > 21474836480L) throw new InvalidDataException("Неверный пакет обновлений.");
    }
    if (release.launchExecutableSha256 != null && !HashPattern(release.launchExecutableSha256))
      throw new InvalidDataException("Неверный хеш файла запуска.");
    // Case-insensitive, so "Data/a.bin" and "data/A.BIN" count as a duplicate, since both would
    // name one file on Windows.
    HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (ClientFile file in release.files) {
      // bytes is the length of the archive that holds the entry: the updates package for update
      // entries, the main archive otherwise. Written as packed > bytes - offset, the range check
      // cannot overflow; with bytes 1000 and offset 900, packed 100 passes and packed 101 fails.
      ValidRelative(file.path); long bytes = file.update ? release.updatesBytes : release.archiveBytes;
      if ((file.update && (release.schema != 2 || release.updatesUrl == null)) || !seen.Add(file.path) || !HashPattern(file.sha256) || file.size < 0 || file.size > 2147483648L || file.packed < 0 || file.offset < 0 || file.offset > bytes || file.packed > bytes - file.offset || (file.method != 0 && file.method != 8)) throw new InvalidDataException("Неверная запись файла.");
      // Decoding here only proves the inline data is valid; ApplyCore decodes it again when
      // staging.
      if (file.data != null) InlineBytes(file);
    }
    ArchivePatch.Validate(release);
  }
  /// <summary>
  /// The base64 text is capped at 4,194,304 characters. Method 0 returns the decoded bytes, which
  /// must equal size exactly. Method 8 allows a declared size of at most 32 MiB and inflates in 64
  /// KiB chunks.
  /// </summary>
  internal static byte[] InlineBytes(ClientFile file) {
    if (file.data == null || file.data.Length > 4194304) throw new InvalidDataException("Неверный встроенный файл.");
    byte[] raw = Convert.FromBase64String(file.data);
    if (file.method == 0) {
      if (raw.LongLength != file.size) throw new InvalidDataException("Неверный размер встроенного файла.");
      return raw;
    }
    if (file.method != 8 || file.size > 32 * 1024 * 1024) throw new InvalidDataException("Неверный сжатый встроенный файл.");
    // Expanded size is also bounded, so a hostile list cannot turn an inline entry
    // into a zip bomb while it is being staged.
    using (MemoryStream input = new MemoryStream(raw))
    using (DeflateStream inflate = new DeflateStream(input, CompressionMode.Decompress))
    using (MemoryStream output = new MemoryStream()) {
      byte[] buffer = new byte[65536];
      long total = 0; int n;
      while ((n = inflate.Read(buffer, 0, buffer.Length)) > 0) {
        total += n;
        // Stops as soon as the inflated output passes the declared size, before the extra bytes
        // are buffered.
        if (total > file.size) throw new InvalidDataException("Размер встроенного файла превышен.");
        output.Write(buffer, 0, n);
      }
      // A short stream is rejected too; size 100 with only 90 inflated bytes fails here.
      if (total != file.size) throw new InvalidDataException("Встроенный файл обрезан.");
      return output.ToArray();
    }
  }
  /// <summary>
  /// Only lowercase hex is accepted, which matches what Hash produces, so later hash comparisons
  /// can use plain string equality.
  /// </summary>
  private static bool HashPattern(string hash) { return hash != null && Regex.IsMatch(hash, "^[a-f0-9]{64}$"); }
  /// <summary>
  /// Accepts only forward-slash relative paths with no backslash, leading slash, colon, CR, LF or
  /// NUL. Each segment must be non-empty (so "a//b" fails) and cannot be "." or "..", end in a dot
  /// or space, or be a reserved device name even with an extension, such as "nul.txt". The path
  /// must then sit under Data, system, map or juidata, or be a bare .dll at the top level:
  /// "foo.dll" passes but "x/foo.dll" fails.
  /// </summary>
  public static void ValidRelative(string relative) {
    if (string.IsNullOrEmpty(relative) || relative.Length > 220 || relative.Contains('\\') || relative.StartsWith("/") || relative.Contains(":") || relative.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) throw new InvalidDataException("Недопустимый путь обновления.");
    string[] parts = relative.Split('/');
    if (parts.Any(x => string.IsNullOrEmpty(x) || x == "." || x == ".." || x.EndsWith(".") || x.EndsWith(" ") || x.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(x, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase))) throw new InvalidDataException("Недопустимое имя файла.");
    if (!relative.StartsWith("Data/", StringComparison.OrdinalIgnoreCase) && !relative.StartsWith("system/", StringComparison.OrdinalIgnoreCase) && !relative.StartsWith("map/", StringComparison.OrdinalIgnoreCase) && !relative.StartsWith("juidata/", StringComparison.OrdinalIgnoreCase) && !(parts.Length == 1 && relative.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Файл вне папок клиента.");
  }
  public static string Target(string root, string relative) {
    // The prefix test appends a separator, so for root "C:\Games\Root" the path "C:\Games\Root2\x"
    // is rejected.
    string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
    if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Путь выходит из папки клиента.");
    // A lexical check is not enough: a directory junction inside the folder could still
    // lead writes outside it.
    NoLinks(full);
    return full;
  }
  public static void NoLinks(string full) {
    // ReparsePoint marks both symbolic links and directory junctions, so every existing
    // ancestor of the path is checked.
    string path = Path.GetFullPath(full);
    // Walks up one level at a time until GetDirectoryName returns null above the drive root.
    // Levels that do not exist yet are skipped, so a not-yet-created target still passes.
    while (!string.IsNullOrEmpty(path)) {
      if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Выберите папку клиента без ссылок и перенаправлений.");
      path = Path.GetDirectoryName(path);
    }
  }
  /// <summary>
  /// Streams the file and returns lowercase hex with no separators, the same format as
  /// Hash(byte[]).
  /// </summary>
  public static string Hash(string file) { using (FileStream stream = File.OpenRead(file)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
  public static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
  public static string DefaultInstallRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games", "BradeVo"); } }
  /// <summary>
  /// Strips trailing separators except from a bare drive root such as "C:\", which must keep its
  /// separator to stay a root.
  /// </summary>
  private static string DirectoryPath(string path) { string full = Path.GetFullPath(path); string root = Path.GetPathRoot(full); return full.Length == root.Length ? full : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
  /// <summary>
  /// A folder that already looks like a client is used as is: it has system/Asda2.exe, has at least
  /// two of the four known folders, or has a name containing "Asda" or equal to "BradeVo".
  /// Otherwise the install goes into a BradeVo subfolder, so "D:\Games" becomes "D:\Games\BradeVo".
  /// </summary>
  public static string ChooseInstallRoot(string selected) {
    string full = DetectRoot(selected); NoLinks(full);
    if (File.Exists(Path.Combine(full, "system", "Asda2.exe"))) return full;
    int known = new[] { "Data", "system", "juidata", "map" }.Count(name => Directory.Exists(Path.Combine(full, name)));
    return known >= 2 || Path.GetFileName(full).IndexOf("Asda", StringComparison.OrdinalIgnoreCase) >= 0 || Path.GetFileName(full).Equals("BradeVo", StringComparison.OrdinalIgnoreCase) ? full : Path.Combine(full, "BradeVo");
  }
  private static void PrepareInstallDirectory(string root) {
    ValidateInstallRoot(root);
    NoLinks(root);
    // Do not rely on Exists before this. A protected folder can deny write even though
    // Directory.Exists succeeds, so the real test below runs before any cache or backup
    // path is created there.
    try {
      Directory.CreateDirectory(root);
      // A random name with CreateNew never opens an existing file, and DeleteOnClose removes the
      // probe as soon as the stream closes.
      string probe = Path.Combine(root, ".bradevo-write-" + Guid.NewGuid().ToString("N"));
      using (FileStream stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { stream.WriteByte(0); stream.Flush(true); }
    } catch (UnauthorizedAccessException exception) {
      throw new IOException("Windows не разрешает устанавливать игру в эту папку. Выберите другую папку кнопкой «Папка…», например папку «Игры» в своём профиле.", exception);
    }
  }
  /// <summary>
  /// Refuses the drive root, the Windows folder and the user profile folder itself, compared
  /// case-insensitively without trailing separators. Any subfolder of these is allowed.
  /// </summary>
  private static void ValidateInstallRoot(string root) {
    string full = DirectoryPath(root).TrimEnd(Path.DirectorySeparatorChar);
    if (!full.Equals(Path.GetPathRoot(root).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) && !full.Equals(Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) && !full.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) return;
    throw new IOException("Выберите отдельную папку для игры.");
  }
  /// <summary>
  /// Rejects zip paths and files. If the selection is a "system" folder that holds Asda2.exe, its
  /// parent is returned. If the selection holds system/Asda2.exe, it is returned itself. If exactly
  /// one child folder holds system/Asda2.exe, that child is returned; with zero or two such
  /// children the selection is returned unchanged.
  /// </summary>
  public static string DetectRoot(string selected) {
    if (selected.IndexOf(".zip" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0 || selected.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || File.Exists(selected)) throw new IOException("Сначала полностью распакуйте архив клиента, затем выберите его папку.");
    string chosen = DirectoryPath(selected);
    if (File.Exists(Path.Combine(chosen, "Asda2.exe")) && new DirectoryInfo(chosen).Name.Equals("system", StringComparison.OrdinalIgnoreCase)) return Directory.GetParent(chosen).FullName;
    if (File.Exists(Path.Combine(chosen, "system", "Asda2.exe"))) return chosen;
    if (Directory.Exists(chosen)) { string[] child = Directory.GetDirectories(chosen).Where(x => File.Exists(Path.Combine(x, "system", "Asda2.exe"))).ToArray(); if (child.Length == 1) return child[0]; }
    return chosen;
  }
  /// <summary>
  /// Blocks only an Asda2 process whose image is this root's system/Asda2.exe; copies running from
  /// other folders are ignored. A process whose path cannot be read blocks the update. ApplyCore
  /// calls this before downloading and again just before placing files.
  /// </summary>
  public static void EnsureGameClosed(string root) {
    foreach (Process process in Process.GetProcessesByName("Asda2")) using (process) { string image; try { image = ExecutablePath(process); } catch { throw new IOException("Закройте игру перед обновлением."); } if (string.Equals(image, Path.Combine(root, "system", "Asda2.exe"), StringComparison.OrdinalIgnoreCase)) throw new IOException("Закройте игру перед обновлением этой папки."); }
  }
  public static UpdatePlan Scan(string root, Release release, CancellationToken token, Action<UpdateProgress> progress) {
    // Validation runs again here, so a plan is never built from a release that was not checked.
    Validate(release); root = DirectoryPath(root); NoLinks(root); ValidateInstallRoot(root); UpdatePlan plan = new UpdatePlan { root = root, release = release }; int n = 0;
    foreach (ClientFile file in release.files) {
      token.ThrowIfCancellationRequested(); string target = Target(root, file.path);
      // A preserved launcher executable is accepted as the current entry, the previous
      // launcher, or a known earlier startup patch.
      bool current = file.preserve && File.Exists(target);
      if (current && file.path.Equals("system/Asda2.exe", StringComparison.OrdinalIgnoreCase) && release.launchExecutableSha256 != null) {
        string launchHash = Hash(target); current = launchHash == file.sha256 || launchHash == release.launchExecutableSha256 || StartupPatch.IsPrevious(launchHash, release);
      }
      // If ArchivePatch.Find has an entry for the path, ArchivePatch.Accepts decides from the
      // file's current hash before the normal size and hash test below.
      if (!current && File.Exists(target) && ArchivePatch.Find(release, file.path) != null) current = ArchivePatch.Accepts(release, file, Hash(target));
      // The size is compared before hashing, so a file of the wrong length is never read in full.
      // rawBytes sums the unpacked sizes for the free-space check.
      if (!current && (!File.Exists(target) || new FileInfo(target).Length != file.size || Hash(target) != file.sha256)) { plan.missing.Add(file); plan.rawBytes += file.size; }
      // Progress is reported every 20 files and once more on the last one.
      if (++n % 20 == 0 || n == release.files.Count) progress(new UpdateProgress { text = "Проверяем уже скачанные файлы", files = n, count = release.files.Count, done = n, total = release.files.Count });
    }
    // Nearby archive entries are grouped into one range of up to 8 MiB; every entry is
    // still verified after extraction.
    foreach (ClientFile file in plan.missing.Where(x => x.data == null && x.size > 0).OrderBy(x => x.update).ThenBy(x => x.offset)) {
      RangeGroup group = plan.groups.LastOrDefault(); long end = file.offset + file.packed;
      // A new group starts when the archive changes, when the entry begins more than 4096 bytes
      // past the group's end, or when the span would exceed 8 MiB. With a group at start 0 and
      // length 1000, an entry at offset 3000 joins it and the gap is downloaded too, while one at
      // 6000 starts a new group. An entry larger than 8 MiB gets a group of its own at its full
      // length.
      if (group == null || group.update != file.update || file.offset > group.start + group.length + 4096 || end - group.start > 8 * 1024 * 1024) { group = new RangeGroup { start = file.offset, update = file.update }; plan.groups.Add(group); }
      group.files.Add(file); group.length = Math.Max(group.length, end - group.start);
    }
    plan.downloadBytes = plan.groups.Sum(x => x.length); RefreshTransferSize(plan); return plan;
  }
  internal static string PartPath(UpdatePlan plan, RangeGroup group) {
    // The partial name is bound to the immutable range within the exact new archive. An older
    // or newly published archive with the same offset therefore cannot continue another file.
    string archiveHash = group.update ? plan.release.updatesSha256 : plan.release.archiveSha256;
    return Path.Combine(plan.root, ".bradevo-cache", Hash(System.Text.Encoding.UTF8.GetBytes(archiveHash + ":" + group.start + ":" + group.length)) + ".part");
  }
  /// <summary>
  /// Returns the size of an existing part; a part longer than its range counts as 0 bytes cached.
  /// </summary>
  internal static long CachedLength(UpdatePlan plan, RangeGroup group) { string part = PartPath(plan, group); NoLinks(part); long length = File.Exists(part) ? new FileInfo(part).Length : 0; return length > group.length ? 0 : length; }
  /// <summary>
  /// Runs in Scan and again in ApplyCore, because parts may have grown between the two.
  /// </summary>
  private static void RefreshTransferSize(UpdatePlan plan) { plan.cachedBytes = plan.groups.Sum(group => CachedLength(plan, group)); plan.networkBytes = plan.downloadBytes - plan.cachedBytes; }
  public static void Apply(UpdatePlan plan, IRangeSource source, CancellationToken token, Action<UpdateProgress> progress) {
    // Two quick launchers could otherwise scan the same folder, download parts from the same
    // path, then purge cache and write game files at the same time. Include the path hash in the
    // mutex name so unrelated folders and installers remain independent.
    using (Mutex mutex = new Mutex(false, MutexName(plan.root)))
    {
      bool acquired = false;
      // WaitOne(0) does not wait, so a second launcher on the same folder fails at once. An
      // abandoned mutex is taken over because its owner ended without releasing it. ReleaseMutex
      // runs only when the mutex was acquired.
      try { try { acquired = mutex.WaitOne(0); } catch (AbandonedMutexException) { acquired = true; } if (!acquired) throw new IOException("Эта папка уже обновляется в другом окне лаунчера."); ApplyCore(plan, source, token, progress); }
      finally { if (acquired) mutex.ReleaseMutex(); }
    }
  }
  /// <summary>
  /// The Local prefix limits the name to the session. Upper-casing the full path makes case
  /// variants of one folder share a mutex, and only the first 32 hex characters of the hash are
  /// kept.
  /// </summary>
  internal static string MutexName(string root) { return "Local\\BradeVo-" + Hash(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToUpperInvariant())).Substring(0, 32); }
  private static void ApplyCore(UpdatePlan plan, IRangeSource source, CancellationToken token, Action<UpdateProgress> progress) {
    EnsureGameClosed(plan.root);
    PrepareInstallDirectory(plan.root);
    string cache = Path.Combine(plan.root, ".bradevo-cache"); NoLinks(cache); Directory.CreateDirectory(cache);
    RefreshTransferSize(plan);
    // The remaining download and the unpacked files both need room, plus a safety margin.
    if (new DriveInfo(Path.GetPathRoot(plan.root)).AvailableFreeSpace < plan.rawBytes + plan.networkBytes + 64L * 1024 * 1024) throw new IOException("Недостаточно свободного места для безопасного обновления.");
    // staged maps each relative path to its checked file in the cache; parts collects the part
    // files to delete after success.
    Dictionary<string, string> staged = new Dictionary<string, string>();
    List<string> parts = new List<string>(); long completed = 0;
    foreach (ClientFile file in plan.missing.Where(x => x.data != null || x.size == 0)) {
      // The staged name comes from the path and hash, so one entry always stages to the same cache
      // file.
      string target = Stage(cache, file); NoLinks(target); File.WriteAllBytes(target, file.size == 0 ? new byte[0] : InlineBytes(file)); CheckStage(target, file); staged.Add(file.path, target);
    }
    foreach (RangeGroup group in plan.groups) {
      token.ThrowIfCancellationRequested(); long have = CachedLength(plan, group); string part = PartPath(plan, group); NoLinks(part); parts.Add(part);
      // The callback's n is taken as the part's byte count; subtracting have keeps bytes resumed
      // from the cache out of the network progress.
      source.Download(plan.release, group, part, token, n => progress(new UpdateProgress { text = "Загружаем только нужные данные", done = completed + Math.Max(0, n - have), total = plan.networkBytes, files = staged.Count, count = plan.missing.Count }));
      using (FileStream archive = File.OpenRead(part))
      foreach (ClientFile file in group.files) {
        // The part holds only the group's range, so each entry is located relative to group.start.
        token.ThrowIfCancellationRequested(); archive.Position = file.offset - group.start; string target = Stage(cache, file); NoLinks(target);
        // A failed unpack or check closes and deletes the part, so the next run fetches the range
        // again instead of resuming corrupt data. A pause keeps it.
        try {
        using (SliceStream slice = new SliceStream(archive, file.packed))
        using (Stream input = file.method == 8 ? (Stream)new DeflateStream(slice, CompressionMode.Decompress) : slice)
        using (FileStream output = File.Create(target)) {
          byte[] buffer = new byte[131072]; long total = 0; int n;
          // Output is cut off once it exceeds the declared size; output that is too short is
          // caught by CheckStage.
          while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); total += n; if (total > file.size) throw new InvalidDataException("Размер файла обновления не совпал."); output.Write(buffer, 0, n); }
        }
        CheckStage(target, file); } catch (Exception ex) when (!(ex is OperationCanceledException)) { archive.Dispose(); File.Delete(part); File.Delete(target); throw; }
        staged[file.path] = target;
      }
      // completed grows only by the bytes this group actually fetched.
      completed += group.length - have;
    }
    token.ThrowIfCancellationRequested(); EnsureGameClosed(plan.root);
    // Timestamp with fractions avoids collisions under quick repeated retries; move ownership still
    // belongs to the single process that holds the mutex above.
    string backups = Path.Combine(cache, "backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff")); NoLinks(backups);
    List<Tuple<string, string>> placed = new List<Tuple<string, string>>();
    try {
      foreach (ClientFile file in plan.missing) {
        // Each staged file is checked again just before placement, since it sat in the cache
        // through the whole download.
        string target = Target(plan.root, file.path), stagedFile = staged[file.path]; CheckStage(stagedFile, file); Directory.CreateDirectory(Path.GetDirectoryName(target));
        string backup = null;
        // File.Replace preserves the previous copy for rollback without a delete-before-copy gap.
        if (File.Exists(target)) { backup = Path.Combine(backups, file.path.Replace('/', Path.DirectorySeparatorChar)); NoLinks(backup); Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Replace(stagedFile, target, backup); }
        else File.Move(stagedFile, target);
        // Records the target and its backup, which is null for a new file, for rollback.
        placed.Add(Tuple.Create(target, backup));
      }
    } catch {
      // Undoes the placements in reverse: new files are deleted and replaced files are copied back
      // from their backups.
      foreach (Tuple<string, string> item in placed.AsEnumerable().Reverse()) { if (item.Item2 == null) File.Delete(item.Item1); else File.Copy(item.Item2, item.Item1, true); }
      throw;
    }
    // Part files are removed only after every file is in place, so a failed placement leaves them
    // available for the next run.
    foreach (string part in parts) File.Delete(part);
    progress(new UpdateProgress { text = "Клиент готов к запуску", done = completed, total = plan.networkBytes, files = plan.missing.Count, count = plan.missing.Count });
  }
  /// <summary>
  /// The length is compared first, so the file is hashed only when its size already matches.
  /// </summary>
  private static void CheckStage(string path, ClientFile file) { if (new FileInfo(path).Length != file.size || Hash(path) != file.sha256) throw new InvalidDataException("Не прошла проверка файла: " + file.path); }
  /// <summary>
  /// Names the staged file from the hash of "path:sha256", which keeps entries with different paths
  /// or content from sharing one staging file.
  /// </summary>
  private static string Stage(string cache, ClientFile file) { return Path.Combine(cache, Hash(Encoding.UTF8.GetBytes(file.path + ":" + file.sha256)) + ".ready"); }
}}
