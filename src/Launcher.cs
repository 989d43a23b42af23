/*
 * Defines the release manifest and update-plan shapes plus two stream helpers. HttpRangeSource
 * fetches one RangeGroup of bytes from the archive or updates URL into a local file, resuming from
 * what is already there and refusing any reply that is not the exact partial range requested.
 * SliceStream exposes a bounded window of another stream.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using WinForms = System.Windows.Forms;

namespace BradeVo
{
    public class SignedDocument { public string payload, signature; }
    public class Release
    {
        public int schema; public string version, archiveUrl, archiveSha256, updatesUrl, updatesSha256, launchExecutableSha256;
        /// <summary>
        /// archiveBytes and updatesBytes are the full remote sizes, checked against the total in
        /// each Content-Range reply.
        /// </summary>
        public long archiveBytes, updatesBytes; public List<ClientFile> files;
        public List<ArchivePatchEntry> archivePatches;
    }
    public class ClientFile
    {
        public string path, sha256, data;
        public long size, offset, packed;
        public int method;
        public bool preserve, update;
    }
    public class UpdateProgress { public string text; public long done, total; public int files, count; }
    /// <summary>
    /// A contiguous byte range; update picks updatesUrl and updatesBytes instead of the archive
    /// ones.
    /// </summary>
    public class RangeGroup { public long start, length; public bool update; public List<ClientFile> files = new List<ClientFile>(); }
    public class UpdatePlan
    {
        public string root; public Release release; public long downloadBytes, cachedBytes, networkBytes, rawBytes;
        public List<ClientFile> missing = new List<ClientFile>(); public List<RangeGroup> groups = new List<RangeGroup>();
    }
    public class HttpRangeSource : IRangeSource
    {
        /// <summary>
        /// Appends only the missing part of the range, so a rerun continues a partial file. A file
        /// longer than the range is deleted and restarted; one of exactly the range length is
        /// reported done without a request.
        /// </summary>
        public void Download(Release release, RangeGroup group, string target, CancellationToken token, Action<long> progress)
        {
            long written = File.Exists(target) ? new FileInfo(target).Length : 0;
            if (written > group.length) { File.Delete(target); written = 0; }
            if (written == group.length) { progress(written); return; }
            // The linked source works as an idle timeout: it fires after 30 seconds and is
            // re-armed before each read.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var handler = new System.Net.Http.HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.None, AllowAutoRedirect = false })
            using (var http = new System.Net.Http.HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan })
            {
                linked.CancelAfter(TimeSpan.FromSeconds(30));
                var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, group.update ? release.updatesUrl : release.archiveUrl);
                // Inclusive range from the resume point: start 1000, length 500 and 200 bytes
                // written gives bytes=1200-1499.
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(group.start + written, group.start + group.length - 1);
                request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                using (var response = http.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, linked.Token).GetAwaiter().GetResult())
                {
                    var range = response.Content.Headers.ContentRange;
                    // Anything but a 206 with that exact range and the manifest's total size is
                    // refused instead of downloading the whole file.
                    if (response.StatusCode != System.Net.HttpStatusCode.PartialContent || range == null || range.From != group.start + written
                        || range.To != group.start + group.length - 1 || range.Length != (group.update ? release.updatesBytes : release.archiveBytes))
                        throw new IOException("Сервер не подтвердил докачку. Полный архив автоматически загружаться не будет.");
                    using (var input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (var output = new FileStream(target, FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        var buffer = new byte[1 << 17];
                        progress(written);
                        while (written < group.length)
                        {
                            token.ThrowIfCancellationRequested();
                            linked.CancelAfter(TimeSpan.FromSeconds(30));
                            int read = input.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, group.length - written), linked.Token).GetAwaiter().GetResult();
                            // An early end throws, but appended bytes stay on disk for the next
                            // resume.
                            if (read == 0) throw new IOException("Загрузка прервалась. Уже скачанные данные сохранены.");
                            output.Write(buffer, 0, read); written += read; progress(written);
                        }
                        output.Flush(true);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Read-only, forward-only view returning at most length bytes of the source, then 0.
    /// </summary>
    public sealed class SliceStream : Stream
    {
        readonly Stream stream; long remaining;
        public SliceStream(Stream source, long length) { stream = source; remaining = length; }
        /// <summary>
        /// Each read is clamped to the bytes left, and remaining drops by what was actually read.
        /// </summary>
        public override int Read(byte[] b, int o, int c) { int n = stream.Read(b, o, (int)Math.Min(c, remaining)); remaining -= n; return n; }
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
        public override void SetLength(long l) { throw new NotSupportedException(); }
        public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
    }
}
