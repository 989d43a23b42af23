/*
 * Runs a game client launcher. Main either handles a command-line mode or opens the launcher
 * window, and on any exception it writes last-error.txt to the settings folder and returns 1.
 * Latest picks the newest signed release from three sources: the embedded catalog, a cached copy
 * and the server's reply. It sends an ETag to skip unchanged downloads and refuses a server
 * version older than one it already holds. StartGame needs a scan plan with nothing missing; it
 * prepares archives and the startup executable, checks the executable's hash, turns off the FPS
 * counter and starts the game. Helpers read and write INI keys through the Win32 profile-string
 * calls, and two custom-painted controls draw the progress bar and the buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
namespace BradeVo
{
    public static class App
    {
        public const string Version = "1.0.36";
        // The update server's base address; BRADEVO_SERVER points it elsewhere, such as a stand-in server.
        public static readonly string Server = Environment.GetEnvironmentVariable("BRADEVO_SERVER") ?? "https://203.0.113.10";
        /// <summary>
        /// Holds the cached catalog, its ETag, the error log, the launch record and the default
        /// scan proof; code creates it just before writing to it.
        /// </summary>
        public static readonly string SettingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BradeVo");
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern uint GetPrivateProfileString(string section, string key, string fallback, StringBuilder result, uint size, string path);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool WritePrivateProfileString(string section, string key, string value, string path);
        /// <summary>
        /// Copies an embedded manifest resource, looked up by its exact name, fully into a byte
        /// array.
        /// </summary>
        public static byte[] Resource(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        /// <summary>
        /// Decoded again as UTF-8 text on every access and handed to UpdateEngine.Verify together
        /// with the signed catalog bytes.
        /// </summary>
        public static string PublicKey { get { return Encoding.UTF8.GetString(Resource("public-key.xml")); } }
        /// <summary>
        /// The embedded catalog is the lowest release Latest will ever return, and it is the
        /// catalog the command-line scan, update and play modes use.
        /// </summary>
        public static Release Bundled() { return UpdateEngine.Verify(Resource("stable.json"), PublicKey); }
        public static Release Latest(Action<string> status, CancellationToken token)
        {
            // A cached release replaces the embedded one when its version is equal or newer, so on
            // a tie the cache wins and a conditional request becomes possible.
            Release best = Bundled();
            string cacheFile = Path.Combine(SettingsDir, "release.json");
            bool cachePresent = false;
            if (File.Exists(cacheFile))
            {
                // A cache that can't be read or verified is ignored: best stays the embedded
                // release and cachePresent stays false, so no If-None-Match is sent and the full
                // catalog is fetched.
                try { Release cached = UpdateEngine.Verify(File.ReadAllBytes(cacheFile), PublicKey); if (Compare(cached.version, best.version) >= 0) { best = cached; cachePresent = true; } }
                catch { }
            }
            try
            {
                // With redirects disabled, the request only ever reaches Endpoint; a redirect
                // reply is not a success and fails at EnsureSuccessStatusCode.
                using (HttpClientHandler h = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate, AllowAutoRedirect = false })
                using (HttpClient c = new HttpClient(h))
                {
                    c.Timeout = TimeSpan.FromSeconds(15);
                    // Caps the buffered response body at 16 MiB (16 × 1024 × 1024 bytes).
                    c.MaxResponseContentBufferSize = 16777216;
                    c.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    string etagFile = Path.Combine(SettingsDir, "release.etag");
                    EntityTagHeaderValue cachedTag;
                    // The ETag is sent only when a verified cache was adopted, because a 304 reply
                    // returns best and best must then be that cached release.
                    if (cachePresent && File.Exists(etagFile) && EntityTagHeaderValue.TryParse(File.ReadAllText(etagFile), out cachedTag)) c.DefaultRequestHeaders.IfNoneMatch.Add(cachedTag);
                    byte[] bytes; string newTag = null;
                    using (HttpResponseMessage r = c.GetAsync(UpdateEngine.Endpoint, token).GetAwaiter().GetResult())
                    {
                        // A 304 without an adopted cache falls through to EnsureSuccessStatusCode,
                        // which throws HttpRequestException, so the status message is shown and
                        // best is returned.
                        if (r.StatusCode == HttpStatusCode.NotModified && cachePresent) return best;
                        r.EnsureSuccessStatusCode();
                        bytes = r.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                        if (r.Headers.ETag != null) newTag = r.Headers.ETag.ToString();
                    }
                    // The reply is verified before it is written, so release.json only ever
                    // receives bytes that passed signature checking.
                    Release remote = UpdateEngine.Verify(bytes, PublicKey);
                    // Refuses a downgrade; an equal version is accepted and rewrites the cache.
                    if (Compare(remote.version, best.version) < 0) throw new InvalidDataException("Сервер предложил более старую версию клиента.");
                    Directory.CreateDirectory(SettingsDir); File.WriteAllBytes(cacheFile, bytes);
                    // release.etag is written only when the server sent an ETag header.
                    if (newTag != null) File.WriteAllText(etagFile, newTag);
                    return remote;
                }
            }
            catch (OperationCanceledException) { if (token.IsCancellationRequested) throw; status("Сервер обновлений недоступен. Проверяем по сохранённому каталогу."); return best; }
            catch (HttpRequestException) { status("Сервер обновлений недоступен. Проверяем по сохранённому каталогу."); return best; }
            catch (System.Security.Cryptography.CryptographicException) { throw new InvalidDataException("Не удалось подтвердить подпись обновления."); }
            catch (FormatException) { throw new InvalidDataException("Список обновлений повреждён."); }
        }
        /// <summary>
        /// Compares numerically when both strings parse as System.Version, so "1.0.36" ranks above
        /// "1.0.4" (36 &gt; 4). If either fails to parse, it uses ordinal character comparison.
        /// </summary>
        static int Compare(string a, string b)
        {
            Version x,y; return System.Version.TryParse(a,out x) && System.Version.TryParse(b,out y)?x.CompareTo(y):string.CompareOrdinal(a,b);
        }
        /// <summary>
        /// Reads Controls/ADMode with "0" as the default; any value other than exactly "1",
        /// including a missing file, yields 0.
        /// </summary>
        public static int ReadADMode(string root)
        {
            string path = UpdateEngine.Target(root, "system/GameControls.ini");
            StringBuilder value = new StringBuilder(16); GetPrivateProfileString("Controls", "ADMode", "0", value, 16, path); return value.ToString() == "1" ? 1 : 0;
        }

        /// <summary>
        /// Accepts only 0 or 1, requires the game executable to be present, and then reads the key
        /// back so that a silently ignored write still raises an error.
        /// </summary>
        public static void SaveADMode(string root, int mode)
        {
            if (mode != 0 && mode != 1) throw new ArgumentOutOfRangeException("mode");
            string path = UpdateEngine.Target(root, "system/GameControls.ini");
            if (!File.Exists(UpdateEngine.Target(root, "system/Asda2.exe"))) throw new IOException("Сначала выбери папку установленной игры.");
            if (!WritePrivateProfileString("Controls", "ADMode", mode.ToString(), path)) throw new IOException("Не удалось сохранить настройки управления.");
            if (ReadADMode(root) != mode) throw new IOException("Не удалось проверить сохранённые настройки управления.");
        }

        /// <summary>
        /// Does nothing when FPS_Show is missing or already FALSE (case-insensitive); otherwise it
        /// backs up the INI and then writes FALSE.
        /// </summary>
        public static void PrepareDisplaySettings(string root)
        {
            string path = UpdateEngine.Target(root, "system/NewConfig.ini");
            StringBuilder value = new StringBuilder(32);
            GetPrivateProfileString("System", "FPS_Show", "FALSE", value, 32, path);
            if (value.ToString().Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return;
            string backup = Path.Combine(root, ".bradevo-cache", "NewConfig.before-fps120.ini"); UpdateEngine.NoLinks(backup);
            Directory.CreateDirectory(Path.GetDirectoryName(backup));
            // The backup is copied only once, so it keeps the configuration from before the first
            // change even after many launches.
            if (!File.Exists(backup)) File.Copy(path, backup);
            if (!WritePrivateProfileString("System", "FPS_Show", "FALSE", path)) throw new IOException("Не удалось отключить счётчик FPS в настройках игры.");
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // Restricts this process's ServicePointManager connections to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // Needs a process id, two paths and an optional fifth argument; a non-numeric id
                // makes int.Parse throw, which ends in exit code 1.
                if (args.Length >= 4 && args[0] == "--replace-launcher") { SelfUpdater.Replace(int.Parse(args[1]), args[2], args[3], args.Length > 4 ? args[4] : null); return 0; }
                if (args.Length > 1 && args[0] == "--self-update-proof") { File.WriteAllText(args[1], UpdateEngine.Json(new { passed = true, version = Version, path = Assembly.GetExecutingAssembly().Location, sha256 = UpdateEngine.Hash(Assembly.GetExecutingAssembly().Location) })); return 0; }
                if (args.Length > 1 && args[0] == "--self-update-test") { if (!SelfUpdater.Check(CancellationToken.None, delegate(UpdateProgress p) { }, args[1])) throw new IOException("Self-update test expected a newer release."); Thread.Sleep(1000); return 0; }
                if (args.Length > 0 && args[0] == "--self-test") { EngineTests.Run(args.Length > 1 ? args[1] : Path.Combine(SettingsDir, "self-test.json")); return 0; }
                if (args.Length > 1 && args[0] == "--range-test") { EngineTests.LiveRange(args[1]); return 0; }
                if (args.Length > 1 && args[0] == "--art-range-test") { EngineTests.LiveArtRange(args[1]); return 0; }
                if (args.Length > 2 && args[0] == "--adoption-test") { EngineTests.Adoption(args[1], args[2]); return 0; }
                // These modes scan against the embedded catalog only and never call Latest.
                if (args.Length > 1 && (args[0] == "--scan" || args[0] == "--update" || args[0] == "--play"))
                {
                    UpdatePlan plan = UpdateEngine.Scan(UpdateEngine.DetectRoot(args[1]), Bundled(), CancellationToken.None, delegate(UpdateProgress x) { });
                    // Rescans after applying the update, so the proof describes the files on disk
                    // afterwards.
                    if (args[0] == "--update") { UpdateEngine.Apply(plan, new HttpRangeSource(), CancellationToken.None, delegate(UpdateProgress x) { }); plan = UpdateEngine.Scan(plan.root, plan.release, CancellationToken.None, delegate(UpdateProgress x) { }); }
                    if (args[0] == "--play")
                    {
                        StartGame(plan);
                        // Copies the launch record that StartGame has just written to the path
                        // given as the third argument.
                        if (args.Length > 2) File.Copy(Path.Combine(SettingsDir, "last-launch.json"), args[2], true);
                        return 0;
                    }
                    string proof = UpdateEngine.Json(new { root = plan.root, missing = plan.missing.Select(x => x.path).ToArray(), downloadBytes = plan.downloadBytes, networkBytes = plan.networkBytes, cachedBytes = plan.cachedBytes, rawBytes = plan.rawBytes, version = plan.release.version });
                    File.WriteAllText(args.Length > 2 ? args[2] : Path.Combine(SettingsDir, "scan.json"), proof); return 0;
                }
                if (args.Length > 1 && args[0] == "--render")
                {
                    // Shows the form, processes pending window messages once so it can lay itself
                    // out, and saves a PNG of it at the window's full size.
                    using (LauncherForm form = new LauncherForm(true)) { form.Show(); Application.DoEvents(); using (Bitmap bmp = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height)); bmp.Save(args[1], System.Drawing.Imaging.ImageFormat.Png); } form.Close(); }
                    return 0;
                }
                Application.Run(new LauncherForm(false));
                return 0;
            }
            catch (Exception ex)
            {
                Directory.CreateDirectory(SettingsDir);
                File.WriteAllText(Path.Combine(SettingsDir, "last-error.txt"), ex.ToString());
                if (args.Length == 0) MessageBox.Show(ex.Message, "BradeVo");
                return 1;
            }
        }
        public static Process StartGame(UpdatePlan plan)
        {
            // A null plan, or one that still lists missing files, is rejected before anything on
            // disk is touched.
            if (plan == null || plan.missing.Count != 0) throw new IOException("Сначала проверьте и обновите файлы клиента.");
            UpdateEngine.EnsureGameClosed(plan.root); ArchivePatch.Prepare(plan.root, plan.release, CancellationToken.None, null);
            string exe = Path.Combine(plan.root, "system", "Asda2.exe");
            ClientFile startup = plan.release.files.FirstOrDefault(f => f.path.Equals("system/Asda2.exe", StringComparison.OrdinalIgnoreCase));
            if (startup == null) throw new IOException("В каталоге отсутствует файл запуска.");
            // StartupPatch.Prepare returns the hash the executable must have after preparation,
            // and the check below blocks a launch if the file on disk differs from it.
            string startupExpected = StartupPatch.Prepare(plan.root, plan.release, startup);
            if (UpdateEngine.Hash(exe) != startupExpected) throw new IOException("Файл запуска изменился. Повторите проверку клиента.");
            PrepareDisplaySettings(plan.root);
            ProcessStartInfo info = new ProcessStartInfo(exe, "EIRUDJES2385AKDJF74") { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false };
            // The RunAsInvoker compatibility layer makes Windows start the executable at the
            // launcher's own privilege level instead of asking for elevation.
            info.EnvironmentVariables["__COMPAT_LAYER"] = "RunAsInvoker";
            Process process = Process.Start(info);
            Directory.CreateDirectory(SettingsDir);
            // Records the process id, paths, expected hash and a round-trip ISO 8601 UTC time; the
            // --play mode copies this file.
            File.WriteAllText(Path.Combine(SettingsDir, "last-launch.json"), UpdateEngine.Json(new { pid = process.Id, path = exe, folder = plan.root, executableSha256 = startupExpected, utc = DateTime.UtcNow.ToString("O") }));
            return process;
        }
    }
    /// <summary>
    /// Fraction is a plain field, so setting it doesn't repaint the control; the caller must
    /// invalidate it.
    /// </summary>
    public class GlowProgress : Control
    {
        public double Fraction;
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.FromArgb(32, 45, 66));
            // Clamps Fraction to 0–1 before scaling, so 0.5 on a 300-pixel-wide bar fills 150
            // pixels and 1.7 fills all 300.
            int filled = (int)(Math.Max(0d, Math.Min(1d, Fraction)) * Width);
            if (filled > 0)
                using (LinearGradientBrush fill = new LinearGradientBrush(ClientRectangle, Color.FromArgb(39, 189, 177), Color.FromArgb(165, 242, 209), 0f))
                    e.Graphics.FillRectangle(fill, 0, 0, filled, Height);
        }
    }
    /// <summary>
    /// Primary selects the gold scheme instead of the blue one; a disabled state overrides both,
    /// and hovering lightens only the top gradient colour.
    /// </summary>
    public class FantasyButton : Button
    {
        public bool Primary;
        bool hover;
        public FantasyButton() { FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; DoubleBuffered = true; }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            Color a = Primary ? Color.FromArgb(255, 220, 128) : Color.FromArgb(29, 62, 82), b = Primary ? Color.FromArgb(183, 116, 38) : Color.FromArgb(11, 30, 48);
            if (!Enabled) { a = Color.FromArgb(42, 58, 68); b = Color.FromArgb(24, 39, 51); }
            else if (hover) { a = Primary ? Color.FromArgb(255, 239, 180) : Color.FromArgb(42, 87, 104); }
            using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, a, b, 90f)) g.FillRectangle(brush, ClientRectangle);
            using (Pen border = new Pen(Enabled ? Color.FromArgb(188, 163, 105) : Color.FromArgb(76, 90, 100))) g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            // Draws a faint inner frame, alpha 65 of 255, inset three pixels inside the solid
            // outer border.
            using (Pen inner = new Pen(Color.FromArgb(65, 255, 239, 188))) g.DrawRectangle(inner, 3, 3, Width - 7, Height - 7);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(6, 0, Width - 12, Height), Enabled ? (Primary ? Color.FromArgb(52, 34, 19) : Color.FromArgb(238, 242, 227)) : Color.FromArgb(133, 151, 159), TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The focus rectangle is drawn only when the button has focus and Windows is showing
            // keyboard focus cues.
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, new Rectangle(6, 6, Width - 12, Height - 12));
        }
    }
}
