/*
 * Drives the launcher end to end, through its window and its command-line switches, and checks
 * what each run leaves on disk. Most tests start from a fresh folder from Env. Command-line jobs
 * call App.Main with a switch and an output path, and Read loads the JSON written there into
 * Proof. Window tests hand Env.Window lambdas that take the form and return bool. Launched waits
 * for the file written when the game starts, so the launch asserts run only once that file exists.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace BradeVo.Tests
{
    /// <summary>
    /// One test a job, started the way its users start it.
    /// </summary>
    public class JobTests
    {
#pragma warning disable 0649
        class Proof { public string[] missing; public string executableSha256; public bool passed; public string sha256; }
#pragma warning restore 0649
        /// <summary>
        /// Reads the whole file and maps JSON names onto Proof's fields. Fields absent from the
        /// JSON keep their defaults, such as null or false.
        /// </summary>
        static Proof Read(string json) { return new JavaScriptSerializer().Deserialize<Proof>(File.ReadAllText(json)); }
        /// <summary>
        /// Gives App.Main a path inside a fresh folder from Env.Temp, where the job writes its JSON
        /// result.
        /// </summary>
        static string Json() { return Path.Combine(Env.Temp(), "out.json"); }
        /// <summary>
        /// What the stand-in game wrote once it ran.
        /// </summary>
        static string Launched(string root)
        {
            var launch = Path.Combine(root, "system", "launch.txt");
            // Polls up to 100 times at 100 ms, about ten seconds, because the file can appear
            // after the launching call returns. If it never appears, ReadAllText throws and the
            // test fails.
            for (int i = 0; i < 100 && !File.Exists(launch); i++) Thread.Sleep(100);
            return File.ReadAllText(launch);
        }

        [Fact]
        public void WindowStartChecksItselfThenScansTheSavedFolder()
        {
            // Deleting the cached release list and its etag first means the assert below proves
            // this window fetched and saved them again, rather than relying on files an earlier
            // test left behind.
            var root = Env.Temp(); File.Delete(Env.Settings("release.json")); File.Delete(Env.Settings("release.etag"));
            Env.Window(root, f => Env.Shows(f, "Установим игру в новую папку") && Env.Shows(f, root) && Env.Shows(f, "УСТАНОВИТЬ ИГРУ"));
            Assert.True(File.Exists(Env.Settings("release.json")) && File.Exists(Env.Settings("release.etag")));
        }

        [Fact]
        public void WindowInstallsPausesResumesAndPlays()
        {
            // The .bradevo-cache folder under the install root holds the *.part files of ranges
            // still being downloaded.
            var root = Env.Temp(); var cache = Path.Combine(root, ".bradevo-cache");
            // Pause is clicked only once a .part file has bytes, so the pause interrupts real
            // progress. After the pause the .part file must still exist, so that clicking install
            // again resumes from it.
            Env.Window(root,
                f => Env.Click(f, "УСТАНОВИТЬ ИГРУ"),
                f => Env.Shows(f, "Загружаем только нужные данные") && Directory.GetFiles(cache, "*.part").Any(p => new FileInfo(p).Length > 0) && Env.Click(f, "Пауза"),
                f => Env.Shows(f, "Загрузка приостановлена") && Directory.GetFiles(cache, "*.part").Any() && Env.Click(f, "УСТАНОВИТЬ ИГРУ"),
                f => Env.Shows(f, "Клиент готов к приключению") && Env.Click(f, "ИГРАТЬ  ›"),
                f => Env.Shows(f, "Приятной игры!"));
            // A finished install leaves no partial downloads behind. The launch record shows that
            // the play button really started the game.
            Assert.Empty(Directory.GetFiles(cache, "*.part"));
            Assert.Contains("frame-timer: 120", Launched(root));
        }

        [Fact]
        public void ControlSettingsDialogShowsAndSavesTheMode()
        {
            // The seeded file holds ADMode=1, so the dialog must open with that mode's radio
            // button checked before the test switches to the other mode.
            var root = Env.Game("[Controls]\r\nADMode=1\r\n");
            Env.Window(root,
                f => Env.Shows(f, "Установим игру в новую папку") && Env.Click(f, "УПРАВЛЕНИЕ"),
                f =>
                {
                    var d = Env.Dialog("BradeVo — управление");
                    // Returns false until the dialog exists and shows the saved mode checked.
                    if (d == null || !((RadioButton)Env.Find(d, "Движение в стороны  ·  прежний режим")).Checked) return false;
                    ((RadioButton)Env.Find(d, "Поворот камеры  ·  по умолчанию")).Checked = true; return Env.Click(d, "СОХРАНИТЬ");
                },
                f => Env.Dialog("BradeVo — управление") == null);
            // Saving rewrites only the value in place and keeps the header, the key spelling and
            // the CRLF line ends exactly.
            Assert.Equal("[Controls]\r\nADMode=0\r\n", File.ReadAllText(Path.Combine(root, "system", "GameControls.ini")));
        }

        [Fact]
        public void RenderDrawsTheFormToPng()
        {
            var png = Path.Combine(Env.Temp(), "out.png");
            // Runs through Env.OnUi because the job draws a Windows Forms form. An exit code of 0
            // means the PNG was written.
            Assert.Equal(0, Env.OnUi(() => App.Main(new[] { "--render", png })));
            // The size floor shows that the whole form was drawn. The using block releases the
            // file that Image.FromFile keeps open.
            using (var image = Image.FromFile(png)) Assert.True(image.Width >= 1120 && image.Height >= 680);
        }

        [Fact]
        public void ScanOfAnEmptyFolderListsEveryFile()
        {
            var json = Json();
            Assert.Equal(0, App.Main(new[] { "--scan", Env.Temp(), json }));
            // An empty folder holds none of the bundled files, so missing must equal every bundled
            // path, in the bundle's order.
            Assert.Equal(App.Bundled().files.Select(x => x.path), Read(json).missing);
        }

        [Fact]
        public void UpdateInstallsOverHttpsRanges()
        {
            var json = Json(); var root = Env.Temp();
            // A whole cached range that does not unpack is fetched again on the next run.
            var plan = UpdateEngine.Scan(root, App.Bundled(), CancellationToken.None, _ => { }); var group = plan.groups.First(g => !g.update && g.files[0].method == 8);
            var part = UpdateEngine.PartPath(plan, group);
            Directory.CreateDirectory(Path.GetDirectoryName(part)); using (var f = File.Create(part)) f.SetLength(group.length);
            // The first run exits 1 and deletes the bad part. The second run downloads the range
            // again, exits 0 and leaves nothing missing.
            Assert.Equal(1, App.Main(new[] { "--update", root, json }));
            Assert.False(File.Exists(part));
            Assert.Equal(0, App.Main(new[] { "--update", root, json }));
            Assert.Empty(Read(json).missing);
            Assert.True(File.Exists(Path.Combine(root, "juidata", "BradeVo", "Texture.btz")));
        }

        [Fact]
        public void PlayPatchesAndStartsTheGame()
        {
            var json = Json(); var root = Env.Installed(); var release = App.Bundled();
            // One --play run must patch the executable to the release hash and patch Bin.bbz to
            // the archive patch target. It must keep a backup of the unpatched exe, set
            // FPS_Show=FALSE and launch with the expected arguments.
            Assert.Equal(0, App.Main(new[] { "--play", root, json }));
            Assert.Equal(release.launchExecutableSha256, Read(json).executableSha256);
            Assert.Equal(release.archivePatches[0].targetSha256, UpdateEngine.Hash(Path.Combine(root, "Data", "Character", "Bin.bbz")));
            Assert.True(File.Exists(Path.Combine(root, ".bradevo-cache", "Asda2.before-frame-timer.exe")));
            Assert.Contains("FPS_Show=FALSE", File.ReadAllText(Path.Combine(root, "system", "NewConfig.ini")));
            Assert.Equal("arguments: EIRUDJES2385AKDJF74\nframe-timer: 120\n", Launched(root));
        }

        [Fact]
        public void ChosenFolderGetsOneGameSubfolder()
        {
            // A plain folder gets a BradeVo subfolder appended. A folder that is already that
            // subfolder comes back unchanged, so choosing twice never nests.
            var parent = Env.Temp(); var game = UpdateEngine.ChooseInstallRoot(parent);
            Assert.Equal(Path.Combine(parent, "BradeVo"), game);
            Assert.Equal(game, UpdateEngine.ChooseInstallRoot(game));
        }

        [Fact]
        public void LiveRangeTestsPass()
        {
            string ranges = Json(), art = Json();
            Assert.Equal(0, App.Main(new[] { "--range-test", ranges }));
            Assert.Equal(0, App.Main(new[] { "--art-range-test", art }));
            // Each switch writes its own proof file, and both must report passed.
            Assert.True(Read(ranges).passed && Read(art).passed);
        }

        [Fact]
        public void AdoptionTestPassesOnAnInstalledClientWithoutOPset()
        {
            // Deleting OPset.bin shows that adopting an existing client succeeds without that
            // file.
            var json = Json(); var root = Env.Installed(); File.Delete(Path.Combine(root, "system", "OPset.bin"));
            Assert.Equal(0, App.Main(new[] { "--adoption-test", root, json }));
            Assert.True(Read(json).passed);
        }

        [Fact]
        public void SelfUpdateStagesTheSignedLauncher()
        {
            var exe = typeof(App).Assembly.Location; var dir = Path.Combine(App.SettingsDir, "launcher-update", "1.0.37");
            var list = Path.Combine(Env.Top, "stubs", "server", "www", "launcher", "launcher-stable.json");
            // Clears any earlier staging for 1.0.37 so that the hash and channel asserts see only
            // this run's output.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // Publishes the test assembly as launcher 1.0.37. The finally block unpublishes it so
            // that later tests see no pending update.
            ReleaseTool.Main(new[] { "launcher", exe, "1.0.37" });
            try
            {
                var served = File.ReadAllBytes(list);
                // Changing any byte of the served list must break its signature and raise exactly
                // this message.
                Assert.Equal("Подпись обновления лаунчера недействительна.", Assert.Throws<InvalidDataException>(() => SelfUpdater.Verify(Env.Altered(served))).Message);
                // The run exits 1 because the staged launcher never confirms it is ready. The
                // error log must say the current version was kept, while the staged exe and
                // channel.json still match what was served.
                Assert.Equal(1, App.Main(new[] { "--self-update-test", Json() }));
                Assert.StartsWith("System.IO.IOException: Новый лаунчер не подтвердил готовность. Текущая версия сохранена.", File.ReadAllText(Env.Settings("last-error.txt")));
                Assert.Equal(UpdateEngine.Hash(exe), UpdateEngine.Hash(Path.Combine(dir, "BradeVo.exe")));
                Assert.Equal(served, File.ReadAllBytes(Path.Combine(dir, "channel.json")));
            }
            finally { ReleaseTool.Main(new[] { "unpublish" }); }
            var proof = Json();
            // The proof switch reports the hash of the running executable, which must equal the
            // assembly's own hash.
            Assert.Equal(0, App.Main(new[] { "--self-update-proof", proof }));
            Assert.Equal(UpdateEngine.Hash(exe), Read(proof).sha256);
        }
    }
}
