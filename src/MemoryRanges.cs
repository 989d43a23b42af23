/*
 * Appends the unwritten part of a group's slice, taken from one of two byte arrays, to a target
 * file, resuming from the file's current length; it counts calls and bytes, and it can fake one
 * interruption.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Net.Http;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace BradeVo
{
    public class MemoryRanges : IRangeSource
    {
        public byte[] bytes, updates;
        public bool interrupt;
        public long transferred;
        public int calls;

        public void Download(Release release, RangeGroup group, string target, CancellationToken token, Action<long> progress)
        {
            calls++;
            long completed = File.Exists(target) ? new FileInfo(target).Length : 0;
            long writeLength = group.length - completed;
            // When interrupt is set, only half of the remaining bytes are written, but at least
            // one; for example, 10 left writes 5.
            if (interrupt) writeLength = Math.Max(1, writeLength / 2);
            byte[] source = group.update ? updates : bytes;
            using (FileStream stream = new FileStream(target, FileMode.Append))
                stream.Write(source, (int)(group.start + completed), (int)writeLength);
            transferred += writeLength;
            progress(completed);
            progress(completed + writeLength);
            if (interrupt)
            {
                // This is cleared before throwing, so the next call resumes from the new file
                // length and finishes the slice.
                interrupt = false;
                throw new IOException("Test interruption");
            }
        }
    }
}
