/*
 * Verifies and parses a signed release manifest, checks every package-relative path before it
 * reaches disk, writes files atomically and downloads named files over FTP. ReadRelease checks the
 * manifest bytes against an RSA public key and parses the XML into a Release of file entries and
 * directories only after that check passes. Manifest paths pass ValidateRelative during parsing,
 * and SafePath later resolves them under an installation root while rejecting escapes and reparse
 * points. FtpSource streams one validated name into a caller-supplied stream, capped at a byte
 * limit and cancellable through a token.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace LifLauncher
{
    /// <summary>
    /// Path uses '/' separators; ParseRelease requires Hash to be 64 lowercase hex characters and
    /// Size to be non-negative.
    /// </summary>
    public sealed class Entry { public string Path, Hash; public long Size; }
    /// <summary>
    /// Direct is set when the manifest's format attribute is "2", and Digest is the SHA-256 of the
    /// exact manifest bytes.
    /// </summary>
    public sealed class Release { public long Version; public string Digest; public bool Direct; public List<Entry> Files = new List<Entry>(); public List<string> Directories = new List<string>(); }

    public static class Files
    {
        /// <summary>
        /// The false argument suppresses a byte-order mark, so Bytes produces plain UTF-8 without a
        /// BOM prefix.
        /// </summary>
        public static readonly Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// Output is lowercase hex without dashes, the same form ParseRelease demands of sha256
        /// attributes, so ordinal string equality can compare them.
        /// </summary>
        public static string Hash(byte[] data)
        { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
        public static string HashFile(string path)
        { using (var s = File.OpenRead(path)) using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Existence and length are checked first, so a missing file or one of the wrong size is
        /// rejected without hashing its contents.
        /// </summary>
        public static bool Matches(string path, Entry e) { return File.Exists(path) && new FileInfo(path).Length == e.Size && HashFile(path) == e.Hash; }

        // Defensive parser for publisher-supplied XML. No external entities, no DTDs, no document-size explosion.
        public static XDocument Xml(byte[] bytes)
        {
            // The limit is 8 × 1024 × 1024 characters; a larger document makes Load throw instead
            // of returning a partial tree.
            using (var stream = new MemoryStream(bytes))
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8_388_608 }))
                return XDocument.Load(reader);
        }
        public static byte[] Bytes(XDocument doc) { return Utf8.GetBytes(doc.ToString(SaveOptions.DisableFormatting)); }

        /// <summary>
        /// For example, C:\game\a.dat becomes \\?\C:\game\a.dat and \\server\share\x becomes
        /// \\?\UNC\server\share\x; only File.Replace receives these forms.
        /// </summary>
        private static string ExtendedPath(string path)
        {
            path = Path.GetFullPath(path);
            // \\?\ paths exist only on Windows; elsewhere the plain full path is used.
            if (Path.DirectorySeparatorChar != '\\' || path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path;
            return path.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
        }
        /// <summary>
        /// The temporary file sits in the target's own directory so the final rename stays on one
        /// volume; the finally block removes it if writing, replacing or moving fails.
        /// </summary>
        public static void Atomic(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = Path.Combine(Path.GetDirectoryName(path), ".w-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            try
            {
                File.WriteAllBytes(temp, bytes);
                // File.Replace requires an existing destination, hence the branch to File.Move for
                // new files; no backup file is kept.
                if (File.Exists(path)) File.Replace(ExtendedPath(temp), ExtendedPath(path), null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Accepts only non-empty paths of at most 220 characters with '/' separators and no drive
        /// colon, leading slash or control character. Each segment must be non-empty (so "a//b"
        /// fails), not a dot segment, and must not end in a dot or space.
        /// </summary>
        public static void ValidateRelative(string p)
        {
            if (string.IsNullOrEmpty(p) || p.Length > 220 || p.Contains(@"\") || p.Contains(":") || p.StartsWith("/") || p.Any(c => char.IsControl(c))) throw new InvalidDataException("Invalid package path.");
            foreach (string seg in p.Split('/'))
            {
                // Device names are matched on the text before the first dot, so "con.txt" yields
                // "CON" and is rejected.
                string upper = seg.Split('.')[0].ToUpperInvariant();
                if (seg.Length == 0 || seg == "." || seg == ".." || seg.EndsWith(".") || seg.EndsWith(" ") || seg.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    new[] { "CON", "PRN", "AUX", "NUL", "CLOCK$" }.Contains(upper) || Regex.IsMatch(upper, @"^(COM|LPT)[0-9¹²³]$")) throw new InvalidDataException("Invalid package filename.");
            }
            // The first segment is checked case-insensitively, so ".LIF-launcher-cache/x" or
            // "Launcher.exe" is refused.
            string first = p.Split('/')[0];
            if (first.StartsWith(".lif-launcher", StringComparison.OrdinalIgnoreCase)
                || first.Equals("launcher.exe", StringComparison.OrdinalIgnoreCase) || first.Equals("launcher.config.xml", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The package attempts to overwrite the launcher or its state.");
        }
        /// <summary>
        /// With root "C:\game\", full is "C:\game", and the candidate must start with "C:\game\",
        /// so a sibling like "C:\gamefoo" fails and the root itself can never be returned.
        /// </summary>
        public static string SafePath(string root, string relative)
        {
            ValidateRelative(relative);
            string full = Path.GetFullPath(root).TrimEnd('\\', '/');
            string candidate = Path.GetFullPath(Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!candidate.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The path is outside the game installation.");
            NoLinks(candidate);
            return candidate;
        }
        /// <summary>
        /// Walks from the path up to the volume root; GetDirectoryName returns null there, ending
        /// the loop. Components that do not exist yet are skipped, so only what exists at call time
        /// is checked.
        /// </summary>
        public static void NoLinks(string path)
        {
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Linked directories or files are not supported in update paths.");
        }

        /// <summary>
        /// PersistKeyInCsp is false so the imported public key is not left in the key container;
        /// the caller disposes the provider.
        /// </summary>
        public static RSACryptoServiceProvider Rsa(string xml) { var rsa = new RSACryptoServiceProvider(new CspParameters { ProviderType = 24 }); rsa.PersistKeyInCsp = false; rsa.FromXmlString(xml); return rsa; }
        public static Release ReadRelease(byte[] bytes, byte[] signature, string publicKey)
        {
            // The signature covers the raw bytes, so any change to the XML, even whitespace, fails
            // verification before parsing starts.
            using (var rsa = Rsa(publicKey)) { if (!rsa.VerifyData(bytes, "SHA256", signature)) throw new InvalidDataException("The package signature is invalid. Update stopped."); }
            return ParseRelease(bytes);
        }
        public static Release ParseRelease(byte[] bytes)
        {
            XDocument doc = Xml(bytes); XElement root = doc.Root;
            if (root.Name != "release" || ((string)root.Attribute("format") != "1" && (string)root.Attribute("format") != "2")) throw new InvalidDataException("Unsupported package format.");
            // The explicit long conversion throws if the version attribute is missing or not an
            // integer.
            var r = new Release { Version = (long)root.Attribute("version"), Digest = Hash(bytes), Direct = (string)root.Attribute("format") == "2" };
            if (r.Version <= 0) throw new InvalidDataException("Invalid release version.");
            // Case-insensitive, so "Data.pak" and "data.pak" count as duplicates, matching the
            // Windows file system.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement f in root.Elements("file"))
            {
                var e = new Entry { Path = (string)f.Attribute("path"), Size = (long)f.Attribute("size"), Hash = (string)f.Attribute("sha256") };
                ValidateRelative(e.Path);
                if (!paths.Add(e.Path) || e.Size < 0 || !Regex.IsMatch(e.Hash ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("Invalid manifest entry.");
                r.Files.Add(e);
            }
            // The count covers file elements only; directory elements are not counted.
            if (r.Files.Count == 0 || r.Files.Count > 100000) throw new InvalidDataException("Empty or oversized package.");
            // For "data/x.pak" each ancestor ("data") is looked up; if it is also a file entry the
            // path would have to be both a file and a directory, so parsing stops.
            foreach (var file in r.Files)
            {
                string parent = file.Path;
                while (parent.Contains("/"))
                {
                    parent = parent.Substring(0, parent.LastIndexOf('/'));
                    if (paths.Contains(parent)) throw new InvalidDataException("File and directory paths conflict.");
                }
            }
            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Directory entries may not repeat, may not equal a file path and may not sit below a
            // file path; they are not checked against one another.
            foreach (XElement d in root.Elements("directory"))
            {
                string path = (string)d.Attribute("path");
                ValidateRelative(path);
                if (!directories.Add(path) || paths.Contains(path)) throw new InvalidDataException("Conflicting directory entry.");
                string parent = path;
                while (parent.Contains("/"))
                {
                    parent = parent.Substring(0, parent.LastIndexOf('/'));
                    if (paths.Contains(parent)) throw new InvalidDataException("File and directory paths conflict.");
                }
                r.Directories.Add(path);
            }
            return r;
        }
    }

    public sealed class FtpSource : ISource
    {
        private readonly Uri root;
        private readonly Uri payloadRoot;
        private readonly bool tls;
        private readonly NetworkCredential credentials;
        public FtpSource(string url, bool useTls, string user, string password, string payloadUrl = null)
        {
            root = new Uri(url.TrimEnd('/') + "/");
            tls = useTls;
            if (root.Scheme != "ftp" || root.UserInfo.Length != 0 || root.Query.Length != 0 || root.Fragment.Length != 0) throw new ArgumentException("Use ftp://host/folder/ without credentials, query parameters or fragments.");
            if (!string.IsNullOrEmpty(payloadUrl))
            {
                payloadRoot = new Uri(payloadUrl.TrimEnd('/') + "/");
                // The payload root must be on the same host and port, so the one credential pair
                // is only sent to that server.
                if (payloadRoot.Scheme != "ftp" || payloadRoot.UserInfo.Length != 0 || payloadRoot.Query.Length != 0 || payloadRoot.Fragment.Length != 0 || payloadRoot.Host != root.Host || payloadRoot.Port != root.Port) throw new ArgumentException("Payload and metadata FTP URLs must use the same server and contain no credentials.");
            }
            credentials = new NetworkCredential(user, password);
        }
        public void Get(string name, Stream target, long limit, CancellationToken cancel, Action<long> progress)
        {
            Files.ValidateRelative(name); Uri baseUri = root;
            if (name.StartsWith("payload/", StringComparison.Ordinal))
            {
                if (payloadRoot == null) throw new IOException("Configure both the sync FTP URL and metadataFtp URL.");
                // The prefix is stripped and the remainder revalidated, so "payload/" alone or
                // "payload//x" is rejected.
                baseUri = payloadRoot; name = name.Substring("payload/".Length); Files.ValidateRelative(name);
            }
            // Each segment is escaped separately so '/' stays a separator while characters such as
            // spaces become %20.
            var req = (FtpWebRequest)WebRequest.Create(new Uri(baseUri, string.Join("/", name.Split('/').Select(Uri.EscapeDataString))));
            req.Method = WebRequestMethods.Ftp.DownloadFile; req.EnableSsl = tls; req.Credentials = credentials; req.UseBinary = true; req.UsePassive = true; req.KeepAlive = true; req.Timeout = 30000; req.ReadWriteTimeout = 30000; req.Proxy = null;
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
            // The registration aborts the request on cancellation, and disposing it detaches the
            // callback after the transfer.
            using (cancel.Register(req.Abort))
            {
                cancel.ThrowIfCancellationRequested();
                try
                {
                    using (var response = (FtpWebResponse)req.GetResponse())
                    using (var s = response.GetResponseStream())
                    {
                        byte[] b = new byte[128 * 1024]; long total = 0; int n;
                        // The limit is checked before the chunk is written, so the target never
                        // receives more than limit bytes: with limit 100 and two 64-byte reads,
                        // the second makes total 128 and throws with only 64 written. progress
                        // receives the running total.
                        while ((n = s.Read(b, 0, b.Length)) != 0) { cancel.ThrowIfCancellationRequested(); total += n; if (total > limit) throw new InvalidDataException("The download exceeds the expected size."); target.Write(b, 0, n); progress(total); }
                    }
                }
                catch (WebException ex)
                {
                    // An abort triggered by the token surfaces as a WebException and is reported
                    // as cancellation instead.
                    if (cancel.IsCancellationRequested) throw new OperationCanceledException(cancel);
                    var response = ex.Response as FtpWebResponse;
                    // The numeric FTP status code is used when the server answered; otherwise the
                    // WebExceptionStatus name is used.
                    string status = response != null ? ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) : ex.Status.ToString();
                    string friendly = response != null && response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable
                        ? "The server could not provide this file. It may be missing or inaccessible. Ask the server administrator to check the published package and FTP permissions."
                        : "The FTP request failed. Check the server connection and download configuration.";
                    // The error response is closed before the wrapping exception is thrown.
                    if (response != null) response.Close();
                    throw new IOException("FTP " + status + ": " + Uri.UnescapeDataString(req.RequestUri.AbsolutePath) + "\n\n" + friendly, ex);
                }
            }
        }
    }
}
