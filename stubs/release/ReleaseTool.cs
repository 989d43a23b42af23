// Stand-in publisher's release tool, not the maker's: it signs releases with the project's own key
// (stubs/publisher-key.xml) for the stand-in update server (stubs/server). Run it from the
// repository's top folder with BRADEVO_SERVER set to that server:
//   client               packs the stand-in client into stubs/server/www/client and writes
//                        src/stable.json and src/frame-timer-patch.json
//   launcher EXE VERSION publishes EXE as launcher release VERSION on the stand-in server
//   unpublish            removes the published launcher release
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using BradeVo;

public static class ReleaseTool
{
    const string Www = "stubs/server/www/";

    public static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "client") Client();
        else if (args.Length == 3 && args[0] == "launcher") Launcher(args[1], args[2]);
        else if (args.Length == 1 && args[0] == "unpublish") { File.Delete(Www + "launcher/launcher-stable.json"); File.Delete(Www + "downloads/BradeVo-Launcher.zip"); }
        else { Console.Error.WriteLine("usage: ReleaseTool client | launcher EXE VERSION | unpublish"); return 2; }
        return 0;
    }

    /// <summary>
    /// The exact UTF-8 bytes of the payload, signed with RSA-SHA256 (PKCS#1 v1.5), in the envelope
    /// that UpdateEngine.Verify and SelfUpdater.Verify read.
    /// </summary>
    public static byte[] Sign(object payload)
    {
        var key = new XmlDocument(); key.Load("stubs/publisher-key.xml");
        var raw = Encoding.UTF8.GetBytes(UpdateEngine.Json(payload));
        using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
        {
            rsa.FromXmlString(key.DocumentElement.OuterXml);
            var signed = new SignedDocument { payload = Convert.ToBase64String(raw), signature = Convert.ToBase64String(rsa.SignData(raw, CryptoConfig.MapNameToOID("SHA256"))) };
            return Encoding.UTF8.GetBytes(UpdateEngine.Json(signed));
        }
    }

    /// <summary>
    /// Each entry is a raw deflate stream (method 8) at its offset, as UpdateEngine reads it.
    /// </summary>
    static ClientFile Pack(List<ClientFile> files, MemoryStream archive, string path, byte[] bytes, bool update = false)
    {
        var file = new ClientFile { path = path, sha256 = UpdateEngine.Hash(bytes), size = bytes.Length, offset = archive.Position, method = 8, update = update };
        using (var deflate = new DeflateStream(archive, CompressionLevel.Optimal, true)) deflate.Write(bytes, 0, bytes.Length);
        file.packed = archive.Position - file.offset; files.Add(file); return file;
    }

    static byte[] Noise(int seed, int length) { var bytes = new byte[length]; new Random(seed).NextBytes(bytes); return bytes; }

    static void Client()
    {
        var game = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Asda2.exe"));
        // The frame-timer patch turns the game's "060" into "120" (UTF-16 in the string heap).
        var marker = Encoding.Unicode.GetBytes("FRAME-TIMER:"); int at = -1;
        for (int i = 0; at < 0 && i <= game.Length - marker.Length; i++) if (game.Skip(i).Take(marker.Length).SequenceEqual(marker)) at = i + marker.Length;
        if (at < 0) throw new InvalidDataException("No frame timer in the stand-in game.");
        var before = game.Skip(at).Take(6).ToArray(); var after = Encoding.Unicode.GetBytes("120");
        var patched = (byte[])game.Clone(); Array.Copy(after, 0, patched, at, after.Length);

        var files = new List<ClientFile>(); var baseArchive = new MemoryStream(); var artArchive = new MemoryStream();
        Pack(files, baseArchive, "system/Asda2.exe", game).preserve = true;
        Pack(files, baseArchive, "system/NewConfig.ini", Encoding.ASCII.GetBytes("[System]\r\nResolutionX=1024\r\nResolutionY=768\r\nFPS_Show=TRUE\r\n[Graphic]\r\nGrass_Show=TRUE\r\n")).preserve = true;
        var opset = Noise(1, 96);
        files.Add(new ClientFile { path = "system/OPset.bin", sha256 = UpdateEngine.Hash(opset), size = opset.Length, data = Convert.ToBase64String(opset), method = 0 });
        var bin = Noise(2, 300000); var binFile = Pack(files, baseArchive, "Data/Character/Bin.bbz", bin);
        // The artifact comes last, so it has the highest offset of the small packed entries.
        var artifact = Noise(3, 20000); var artifactFile = Pack(files, baseArchive, "Data/Character/Bin.bbz.patch", artifact);
        var prefix = bin.Take(280000).ToArray(); var target = prefix.Concat(artifact).ToArray();
        var map = Noise(4, 40000); var load = Pack(files, artArchive, "map/BradeVo/Load1.tex", map, true);
        files.Add(new ClientFile { path = "map/BradeVo/Load2.tex", sha256 = load.sha256, size = load.size, offset = load.offset, packed = load.packed, method = 8, update = true });
        Pack(files, artArchive, "juidata/BradeVo/Texture.btz", Noise(5, 50000), true);

        var release = new Release
        {
            schema = 2, version = "2026.12.15.1", files = files,
            archiveUrl = App.Server + "/client/base.pack", archiveBytes = baseArchive.Length, archiveSha256 = UpdateEngine.Hash(baseArchive.ToArray()),
            updatesUrl = App.Server + "/client/art.pack", updatesBytes = artArchive.Length, updatesSha256 = UpdateEngine.Hash(artArchive.ToArray()),
            launchExecutableSha256 = UpdateEngine.Hash(patched),
            archivePatches = new List<ArchivePatchEntry> { new ArchivePatchEntry { path = binFile.path, patchPath = artifactFile.path, prefixBytes = prefix.Length, prefixSha256 = UpdateEngine.Hash(prefix), targetBytes = target.Length, targetSha256 = UpdateEngine.Hash(target), acceptedSha256 = new List<string> { binFile.sha256 } } }
        };
        UpdateEngine.Validate(release);
        Directory.CreateDirectory(Www + "client");
        File.WriteAllBytes(Www + "client/base.pack", baseArchive.ToArray()); File.WriteAllBytes(Www + "client/art.pack", artArchive.ToArray());
        File.WriteAllBytes("src/stable.json", Sign(release));
        File.WriteAllText("src/frame-timer-patch.json", UpdateEngine.Json(new StartupPatchDocument
        {
            originalSha256 = UpdateEngine.Hash(game), originalLength = game.Length, patchedSha256 = UpdateEngine.Hash(patched), patchedLength = patched.Length,
            edits = new List<BinaryEdit> { new BinaryEdit { offset = at, before = Convert.ToBase64String(before), after = Convert.ToBase64String(after) } }
        }));
    }

    static void Launcher(string exe, string version)
    {
        Directory.CreateDirectory(Www + "downloads"); Directory.CreateDirectory(Www + "launcher");
        var zip = Www + "downloads/BradeVo-Launcher.zip"; File.Delete(zip);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) archive.CreateEntryFromFile(exe, "BradeVo.exe");
        File.WriteAllBytes(Www + "launcher/launcher-stable.json", Sign(new LauncherRelease
        {
            schema = 1, version = version, zipUrl = App.Server + "/downloads/BradeVo-Launcher.zip",
            zipBytes = new FileInfo(zip).Length, zipSha256 = UpdateEngine.Hash(zip), exeBytes = new FileInfo(exe).Length, exeSha256 = UpdateEngine.Hash(exe)
        }));
    }
}
