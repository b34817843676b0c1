/*
 * Downloads and checks the server's SHA-256 file index for an FTP folder published without a
 * signature, and passes single-file downloads straight to an inner FtpSource. Snapshot reads the
 * index into memory, rejects index formats it does not support and lists that name forbidden
 * files, and returns the raw bytes so the caller can parse and store them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace LifLauncher
{
    public sealed class DirectorySource : ISource
    {
        public const string IndexName = "mivora-index.xml";

        readonly FtpSource transfer;
        public DirectorySource(string url, bool useTls, string user, string password) { transfer = new FtpSource(url, useTls, user, password, url); }
        public void Get(string name, Stream output, long limit, CancellationToken cancel, Action<long> progress)
        { transfer.Get(name, output, limit, cancel, progress); }

        public byte[] Snapshot(CancellationToken cancel, Action<string, int> report)
        {
            report("Downloading the server SHA-256 index...", -1);
            byte[] bytes;
            // The whole index is buffered in memory with an 8388608-byte (8 MiB) cap. A read
            // failure is rethrown as a new IOException that keeps the original as its inner
            // exception and message.
            try { using (var memory = new MemoryStream()) { transfer.Get("payload/" + IndexName, memory, 8388608, cancel, _ => {}); bytes = memory.ToArray(); } }
            catch (IOException error) { throw new IOException("Cannot read " + IndexName + ". The server administrator must publish the completed sync folder with its SHA-256 index.\n\n" + error.Message, error); }
            var release = Files.ParseRelease(bytes);
            // Both checks must pass. The parsed release must be in direct mode, and the XML root
            // must carry launcherIndex="1".
            if (!release.Direct || (string)Files.Xml(bytes).Root.Attribute("launcherIndex") != "1") throw new InvalidDataException("Unsupported server SHA-256 index.");
            if (!release.Files.Any(e=>e.Path.Equals("yo_cm_client.exe",StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("The server index must contain yo_cm_client.exe.");
            // Each entry either continues or throws. Entries named the index itself or sync.zip
            // always throw. Other entries throw only for executable, script or key extensions, so
            // "mods/run.bat" is rejected, "yo_cm_client.exe" is exempt and "data/a.pak" passes.
            foreach (var item in release.Files) {
                var extension = Path.GetExtension(item.Path).ToLowerInvariant();
                if (!item.Path.Equals(IndexName, StringComparison.OrdinalIgnoreCase) && !item.Path.Equals("sync.zip", StringComparison.OrdinalIgnoreCase)) {
                    if (!new [] { ".exe", ".bat", ".cmd", ".ps1", ".vbs", ".pfx", ".pem", ".key" }.Contains(extension) || item.Path.Equals("yo_cm_client.exe", StringComparison.OrdinalIgnoreCase)) continue;
                }
                throw new InvalidDataException("Unexpected server tool in FTP client index: " + item.Path);
            }
            report("Server index ready: " + release.Files.Count + " files.", 0); return bytes;
        }
    }
}
