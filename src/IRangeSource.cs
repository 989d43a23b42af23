/*
 * Declares one operation taking a release, group, target string, cancellation token and
 * long-valued callback.
 */
using System;
using System.Threading;

namespace BradeVo {
    public interface IRangeSource {
        void Download(Release release, RangeGroup group, string target, CancellationToken token, Action<long> progress);
    }
}
