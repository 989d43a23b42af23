using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using BradeVo;
using Xunit;

namespace BradeVo.Tests
{
    /// <summary>
    /// The checkout, scratch folders and the launcher window for the tests. They need the stand-in
    /// server (stubs/server/start.sh), BRADEVO_SERVER pointing at it and an X display.
    /// </summary>
    static class Env
    {
        public static readonly string Top = FindTop();
        static string FindTop()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "src", "BradeVo.csproj"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            // The release tool reads its key and writes the server's files relative to the checkout.
            Directory.SetCurrentDirectory(dir); return dir;
        }
        public static string Temp() { var dir = Path.Combine(Path.GetTempPath(), "BradeVo-Tests-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }
        public static string Settings(string name) { Directory.CreateDirectory(App.SettingsDir); return Path.Combine(App.SettingsDir, name); }

        /// <summary>
        /// Installs the bundled release from the stand-in server's archive files, without the network.
        /// </summary>
        public static string Installed()
        {
            var root = Temp(); var www = Path.Combine(Top, "stubs", "server", "www", "client");
            var plan = UpdateEngine.Scan(root, App.Bundled(), CancellationToken.None, _ => { });
            UpdateEngine.Apply(plan, new MemoryRanges { bytes = File.ReadAllBytes(Path.Combine(www, "base.pack")), updates = File.ReadAllBytes(Path.Combine(www, "art.pack")) }, CancellationToken.None, _ => { });
            return root;
        }

        /// <summary>
        /// A game folder (system/Asda2.exe present), with this system/GameControls.ini if given.
        /// </summary>
        public static string Game(string ini = null)
        {
            var root = Temp(); Directory.CreateDirectory(Path.Combine(root, "system")); File.WriteAllText(Path.Combine(root, "system", "Asda2.exe"), "game");
            if (ini != null) File.WriteAllText(Path.Combine(root, "system", "GameControls.ini"), ini);
            return root;
        }

        public static void Server(string script)
        {
            using (var p = Process.Start(new ProcessStartInfo("bash", Path.Combine(Top, "stubs", "server", script)) { UseShellExecute = false })) p.WaitForExit();
        }

        /// <summary>
        /// Mono's Windows Forms hangs a window on a second UI thread, so every form of the tests runs
        /// on this one.
        /// </summary>
        static readonly BlockingCollection<Action> ui = StartUi();
        static BlockingCollection<Action> StartUi()
        {
            var queue = new BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (var work in queue.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA); thread.Start(); return queue;
        }
        public static T OnUi<T>(Func<T> work)
        {
            T result = default(T); Exception failure = null;
            using (var done = new ManualResetEventSlim()) { ui.Add(() => { try { result = work(); } catch (Exception e) { failure = e; } done.Set(); }); done.Wait(); }
            if (failure != null) throw new Exception("UI thread", failure);
            return result;
        }

        /// <summary>
        /// Opens the launcher window with this game folder in settings.json, as a plain start does, and
        /// plays the steps on a timer: each step is tried again until it returns true.
        /// </summary>
        public static void Window(string folder, params Func<Form, bool>[] steps)
        {
            File.WriteAllText(Settings("settings.json"), UpdateEngine.Json(new SavedSettings { folder = folder }));
            Exception failure = null; int step = 0;
            OnUi(() =>
            {
                var form = new LauncherForm(false); var watch = Stopwatch.StartNew();
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate
                {
                    try { if (step < steps.Length && steps[step](form)) step++; }
                    catch (Exception e) { failure = e; }
                    if (failure != null || step == steps.Length || watch.Elapsed > TimeSpan.FromSeconds(90)) { timer.Stop(); foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray()) f.Close(); form.Close(); }
                };
                timer.Start(); Application.Run(form); timer.Dispose(); return 0;
            });
            if (failure != null) throw new Exception("Step " + step + " failed", failure);
            Assert.True(step == steps.Length, "Step " + step + " timed out");
        }

        public static Control Find(Control root, string text)
        {
            foreach (Control c in root.Controls) { if (c.Text == text) return c; var inner = Find(c, text); if (inner != null) return inner; }
            return null;
        }
        public static bool Shows(Control root, string text) { return Find(root, text) != null; }
        /// <summary>
        /// Posted, so that a dialog the click opens doesn't hold up the timer.
        /// </summary>
        public static bool Click(Control root, string text) { var c = (Button)Find(root, text); if (c == null || !c.Enabled) return false; c.BeginInvoke((Action)c.PerformClick); return true; }
        public static Form Dialog(string title) { return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title); }

        /// <summary>
        /// The same signed envelope with one payload byte changed and the old signature kept.
        /// </summary>
        public static byte[] Altered(byte[] envelope)
        {
            var json = new JavaScriptSerializer(); var signed = json.Deserialize<SignedDocument>(Encoding.UTF8.GetString(envelope));
            var raw = Convert.FromBase64String(signed.payload); raw[raw.Length - 2] ^= 1; signed.payload = Convert.ToBase64String(raw);
            return Encoding.UTF8.GetBytes(json.Serialize(signed));
        }
    }
}
