using System;
using System.IO;
using System.Threading;

namespace LifLauncher
{
    /// <summary>
    /// Contract for a download source; Get is synchronous and writes into a caller-owned stream,
    /// with limit capping the total size and progress receiving a byte count.
    /// </summary>
    public interface ISource
    {
        /// <summary>
        /// Get the contents of an entry.
        /// </summary>
        /// <param name="name">Name of the entry to retrieve.</param>
        /// <param name="target">Stream to write the contents to.</param>
        /// <param name="limit">Total size limit.</param>
        /// <param name="cancel">Cancellation token.</param>
        /// <param name="progress">Progress update callback.</param>
        void Get(string name, Stream target, long limit, CancellationToken cancel, Action<long> progress);
    }
}
