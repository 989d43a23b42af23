/*
 * Exercises, one rule at a time, the checks the jobs depend on. These are path containment,
 * signature and rollback refusal, etag caching, server fallback, range-length checks and in-place
 * INI edits. Tests that change the shared settings files or the server's state restore them in
 * finally blocks, so that other tests start from the same state.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace BradeVo.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void TargetStaysInsideTheClientFolder()
        {
            var root = Env.Temp();
            // A relative path with forward slashes maps to the matching path under root.
            Assert.Equal(Path.Combine(root, "system", "a.ini"), UpdateEngine.Target(root, "system/a.ini"));
            // The sibling folder's name starts with root's name, for example root "x" and sibling
            // "x2". This refusal shows that containment is not decided by a plain string-prefix
            // test.
            Assert.Throws<IOException>(() => UpdateEngine.Target(root, "../" + Path.GetFileName(root) + "2/system/a.ini"));
        }

        [Fact]
        public void ListAlteredAfterSigningIsRefused()
        {
            // A list whose bytes were changed after signing must fail verification against the
            // bundled public key.
            Assert.Throws<InvalidDataException>(() => UpdateEngine.Verify(Env.Altered(App.Resource("stable.json")), App.PublicKey));
        }

        [Fact]
        public void ServerListIsCachedByEtagAndNeverRolledBack()
        {
            string list = Env.Settings("release.json"), tag = Env.Settings("release.etag"); File.Delete(list); File.Delete(tag);
            try
            {
                string note = null; var bundled = App.Bundled();
                // With nothing cached, the server's list is fetched and matches the bundled
                // version. Both files are saved and the callback is never called.
                Assert.Equal(bundled.version, App.Latest(s => note = s, CancellationToken.None).version);
                Assert.True(File.Exists(list) && File.Exists(tag) && note == null);
                // A 304 keeps the cached file as it was.
                var stamp = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc); File.SetLastWriteTimeUtc(list, stamp);
                Assert.Equal(bundled.version, App.Latest(s => note = s, CancellationToken.None).version);
                Assert.Equal(stamp, File.GetLastWriteTimeUtc(list));
                // A newer list in hand makes the server's older one a rollback.
                bundled.version = "2099.1.1"; File.WriteAllBytes(list, ReleaseTool.Sign(bundled)); File.Delete(tag);
                // With the etag gone, the server sends its full list. Its older version must be
                // refused against the newer signed list already on disk.
                Assert.Equal("Сервер предложил более старую версию клиента.", Assert.Throws<InvalidDataException>(() => App.Latest(s => { }, CancellationToken.None)).Message);
            }
            finally { File.Delete(list); File.Delete(tag); }
        }

        [Fact]
        public void StoppedServerFallsBackToTheSavedList()
        {
            // Stops the update server with a script. The finally block restarts it so that later
            // tests can reach it.
            Env.Server("stop.sh");
            try
            {
                string note = null;
                Assert.Equal(App.Bundled().version, App.Latest(s => note = s, CancellationToken.None).version);
                // The fallback still returns the saved list and reports the unavailable-server
                // note through the callback.
                Assert.Equal("Сервер обновлений недоступен. Проверяем по сохранённому каталогу.", note);
            }
            finally { Env.Server("start.sh"); }
        }

        [Fact]
        public void RangeReplyOfAnotherArchiveLengthIsRefused()
        {
            // Raising archiveBytes by one makes the expected archive length disagree with what the
            // server reports, so the download must refuse the range.
            var release = App.Bundled(); release.archiveBytes++; var part = Path.Combine(Env.Temp(), "a.part");
            var e = Assert.Throws<IOException>(() => new HttpRangeSource().Download(release, new RangeGroup { start = 0, length = 100 }, part, CancellationToken.None, _ => { }));
            Assert.StartsWith("Сервер не подтвердил докачку.", e.Message);
        }

        static string Controls(string root) { return File.ReadAllText(Path.Combine(root, "system", "GameControls.ini")); }

        [Fact]
        public void ControlModeIsReadAndWrittenInPlace()
        {
            // Only the key in the [controls] section counts. The match ignores case and spaces
            // around the key, ADMode under [Other] stays untouched, and the rewritten line gets
            // the canonical ADMode=0 form.
            var root = Env.Game("[Other]\r\nADMode=1\r\n[controls]\r\n admode = 1 \r\nZoom=3\r\n");
            Assert.Equal(1, App.ReadADMode(root));
            App.SaveADMode(root, 0);
            Assert.Equal("[Other]\r\nADMode=1\r\n[controls]\r\nADMode=0\r\nZoom=3\r\n", Controls(root));
            root = Env.Game("[Controls]\r\nZoom=3\r\n\r\n[Next]\r\nY=2");
            // A section without the key reads as mode 0.
            Assert.Equal(0, App.ReadADMode(root));
            App.SaveADMode(root, 1);
            // The new key goes after the section's last non-blank line, ahead of the blank
            // separator line.
            Assert.Equal("[Controls]\r\nZoom=3\r\nADMode=1\r\n\r\n[Next]\r\nY=2", Controls(root));
            root = Env.Game("[Next]\r\nY=2");
            App.SaveADMode(root, 1);
            // With no section present, [Controls] is appended, and a CRLF is added first because
            // the last line had no terminator.
            Assert.Equal("[Next]\r\nY=2\r\n[Controls]\r\nADMode=1\r\n", Controls(root));
            root = Env.Game();
            App.SaveADMode(root, 1);
            Assert.Equal("[Controls]\r\nADMode=1\r\n", Controls(root));
        }

        [Fact]
        public void ControlModeNeedsAnInstalledAndWritableGame()
        {
            var root = Env.Temp(); Directory.CreateDirectory(Path.Combine(root, "system"));
            // A folder with only a system subfolder is refused as not yet an installed game.
            Assert.Equal("Сначала выбери папку установленной игры.", Assert.Throws<IOException>(() => App.SaveADMode(root, 1)).Message);
            // A directory in place of GameControls.ini makes the write fail. That failure must
            // surface as this save-failure IOException.
            root = Env.Game(); Directory.CreateDirectory(Path.Combine(root, "system", "GameControls.ini"));
            Assert.Equal("Не удалось сохранить настройки управления.", Assert.Throws<IOException>(() => App.SaveADMode(root, 1)).Message);
        }

        [Fact]
        public void DisplaySettingsTurnTheCounterOffAndKeepTheFirstBackup()
        {
            var root = Env.Game(); var config = Path.Combine(root, "system", "NewConfig.ini"); var backup = Path.Combine(root, ".bradevo-cache", "NewConfig.before-fps120.ini");
            File.WriteAllText(config, "[System]\r\nResolutionX=1920\r\nfps_show=true\r\n[Graphic]\r\nFPS_Show=TRUE\r\n");
            App.PrepareDisplaySettings(root);
            // Only the [System] key becomes FALSE, with canonical spelling. The same key under
            // [Graphic] is left alone.
            Assert.Equal("[System]\r\nResolutionX=1920\r\nFPS_Show=FALSE\r\n[Graphic]\r\nFPS_Show=TRUE\r\n", File.ReadAllText(config));
            File.WriteAllText(config, "[System]\r\nFPS_Show=TRUE\r\n");
            App.PrepareDisplaySettings(root);
            Assert.Equal("[System]\r\nFPS_Show=FALSE\r\n", File.ReadAllText(config));
            // The second run must not overwrite the backup, which keeps the first file's content.
            Assert.Equal("[System]\r\nResolutionX=1920\r\nfps_show=true\r\n[Graphic]\r\nFPS_Show=TRUE\r\n", File.ReadAllText(backup));
        }
    }
}
