/*
 * Installs or checks a modpack inside a game folder, using a private work folder for its lock
 * file, download cache, backups and install state. Run fetches either a signed manifest or a
 * directory index, compares every listed file with disk, and optionally downloads the differences
 * into a cache verified by hash. Before touching game files it writes a transaction record,
 * pending.xml, that Recover replays in reverse to undo a failed or interrupted install.
 * CheckLaunch reuses Run in verify-only mode and gates starting the game on that result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace LifLauncher
{
    public sealed class Updater : IDisposable
    {
        const string WorkDirectory = ".lif-launcher";

        /// <summary>
        /// Set by Run and read by CheckLaunch. It is true only when the last Run found no missing
        /// files, retired files or missing folders.
        /// </summary>
        bool verified;
        readonly string root, work, key;
        readonly ISource source;
        readonly Action<string, int> report;
        /// <summary>
        /// Lock file held with FileShare.None for the object's lifetime, so a second Updater on the
        /// same game folder fails to open it until Dispose.
        /// </summary>
        FileStream gate;

        public Updater(string gameRoot, ISource input, string publicKey, Action<string, int> callback)
        {
            // The full path is resolved before checks, so relative input is anchored to the
            // current directory and every later SafePath call uses one absolute root.
            root = Path.GetFullPath(gameRoot);
            source = input; key = publicKey; report = callback;
            if (!Directory.Exists(root) || !File.Exists(Path.Combine(root, "yo_cm_client.exe")))
                throw new IOException("Select an existing game folder containing yo_cm_client.exe.");
            // Files.NoLinks is called on each path before the path is created or opened, and again
            // on the lock path just before the FileStream opens it.
            Files.NoLinks(root); work = Path.Combine(root, WorkDirectory); Files.NoLinks(work);
            Directory.CreateDirectory(work); Files.NoLinks(Path.Combine(work, "lock"));
            gate = new FileStream(Path.Combine(work, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        public void Dispose() { if (gate != null) gate.Dispose(); }

        /// <summary>
        /// Maps a validated relative name with forward slashes to a path under the work folder. For
        /// example, "cache/ab12" becomes work\cache\ab12.
        /// </summary>
        string Internal(string relative)
        {
            Files.ValidateRelative(relative);
            var path = Path.Combine(work, relative.Replace('/', '\\'));
            Files.NoLinks(path); return path;
        }
        byte[] Fetch(string path, long limit, System.Threading.CancellationToken c)
        {
            using (var destination = new MemoryStream()) { source.Get(path, destination, limit, c, _ => {}); return destination.ToArray(); }
        }
        public void EnsureStopped()
        {
            if (System.Diagnostics.Process.GetProcessesByName("yo_cm_client").Length != 0)
                throw new IOException("Close the game before verifying or updating files.");
        }

        /// <summary>
        /// Does nothing unless pending.xml exists. pending.xml is deleted only after every restore
        /// succeeds, so a crash or exception during recovery leaves it in place and recovery runs
        /// again next time.
        /// </summary>
        public void Recover()
        {
            var pending = Internal("pending.xml"); if (!File.Exists(pending)) return;
            EnsureStopped(); report("Recovering an interrupted update…", 0);
            var transaction = Files.Xml(File.ReadAllBytes(pending));
            // Entries are undone in reverse order of recording. A path that had a file gets its
            // backup back; a path that had none is deleted.
            foreach (var item in transaction.Root.Elements("file").Reverse())
            {
                var file = Files.SafePath(root, (string)item.Attribute("path"));
                var existed = (bool)item.Attribute("existed");
                if (existed)
                {
                    var backup = Internal((string)item.Attribute("backup"));
                    // A backup whose hash differs from the recorded value stops recovery instead
                    // of overwriting the game file with bad data.
                    if (Files.HashFile(backup) != (string)item.Attribute("sha256"))
                        throw new IOException("The backup is damaged. Recovery stopped.");
                    ReplaceFrom(backup, file);
                }
                else if (File.Exists(file)) File.Delete(file);
            }
            var state = Internal("installed.xml");
            // installed.xml is restored from its backup or removed, so Current reports the release
            // that was present before the failed install.
            if ((bool)transaction.Root.Attribute("hadState")) {
                var oldState = Internal((string)transaction.Root.Attribute("stateBackup"));
                if (Files.HashFile(oldState) != (string)transaction.Root.Attribute("stateHash"))
                    throw new IOException("The update state backup is damaged.");
                ReplaceFrom(oldState, state);
            } else if (File.Exists(state)) File.Delete(state);
            // Folders were recorded shortest first, so the reverse walk handles "a/b" before "a".
            // Removing "a/b" lets "a" become empty and be deleted too. Non-empty folders are left
            // alone.
            foreach (var item in transaction.Root.Elements("directory").Reverse()) {
                var directory = Files.SafePath(root, (string)item.Attribute("path"));
                if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
            }
            File.Delete(pending); report("Previous files restored.", 0);
        }
        static void ReplaceFrom(string sourceFile, string dest)
        {
            Files.NoLinks(dest); Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // The copy goes to a uniquely named sibling first, so dest is replaced by File.Replace
            // or File.Move only after the copy completes. The finally block removes a staged file
            // left by a failed step.
            var staged = dest + ".lif-launcher-" + Guid.NewGuid().ToString("N");
            try { File.Copy(sourceFile, staged); if (File.Exists(dest)) File.Replace(staged, dest, null); else File.Move(staged, dest); }
            finally { if (File.Exists(staged)) File.Delete(staged); }
        }
        /// <summary>
        /// Returns null when nothing is installed. Directory-mode state is parsed without a
        /// signature and is accepted only while the source is a DirectorySource. Signed state is
        /// checked again with the public key.
        /// </summary>
        Release Current()
        {
            var state = Internal("installed.xml"); if (!File.Exists(state)) return null;
            var x = Files.Xml(File.ReadAllBytes(state));
            if ((string)x.Root.Attribute("mode") == "directory")
            {
                if (!(source is DirectorySource)) throw new IOException("The installed files use directory mode.");
                return Files.ParseRelease(Convert.FromBase64String(x.Root.Element("manifest").Value));
            }
            return Files.ReadRelease(Convert.FromBase64String(x.Root.Element("manifest").Value),
                Convert.FromBase64String(x.Root.Element("signature").Value), key);
        }

        /// <summary>
        /// With install false, Run only verifies and reports. With install true, it also downloads,
        /// backs up and replaces files. It always finishes any earlier interrupted transaction
        /// first.
        /// </summary>
        public Release Run(bool install, System.Threading.CancellationToken cancel)
        {
            verified = false;
            EnsureStopped(); Recover();
            Release release; byte[] bytes, signature;
            DirectorySource direct = source as DirectorySource;
            // Directory mode has no signature; an empty array is stored in installed.xml instead.
            if (direct != null) { bytes = direct.Snapshot(cancel, report); signature = new byte[0]; release = Files.ParseRelease(bytes); }
            else {
                report("Downloading the signed manifest…", 0);
                var currentBytes = Fetch("current.xml", 16 * 1024, cancel);
                var pointer = Files.Xml(currentBytes).Root;
                var generation = (string)pointer.Attribute("generation");
                // The pointer must be a <current> element whose generation is 64 lowercase hex
                // characters. That value then names the release folder and must equal the manifest
                // digest.
                if (pointer.Name != "current" || !System.Text.RegularExpressions.Regex.IsMatch(generation ?? "", "^[a-f0-9]{64}$"))
                    throw new InvalidDataException("Invalid release pointer.");
                bytes = Fetch("releases/" + generation + "/manifest.xml", 4 * 1024 * 1024, cancel);
                signature = Fetch("releases/" + generation + "/manifest.sig", 16 * 1024, cancel);
                release = Files.ReadRelease(bytes, signature, key);
                if (release.Digest != generation) throw new InvalidDataException("The release identifier does not match.");
            }
            var cached = Current();
            // Rollback protection applies to signed releases only. With cached version 5, version
            // 4 is rejected, and version 5 with a different digest is rejected too.
            if (direct == null && cached != null && (release.Version < cached.Version ||
                (release.Version == cached.Version && release.Digest != cached.Digest)))
                throw new InvalidDataException("An older or conflicting release was rejected.");

            var missing = new List<Entry>(); int checkedFiles = 0;
            foreach (var file in release.Files)
            {
                cancel.ThrowIfCancellationRequested();
                // Progress counts files, not bytes. With 4 files it reports 25, 50, 75 and 100. An
                // empty file list skips the loop, so the division never runs with a zero count.
                report("Verifying: " + file.Path, ++checkedFiles * 100 / release.Files.Count);
                if (!Files.Matches(Files.SafePath(root, file.Path), file)) missing.Add(file);
            }
            // Retired files are in the installed release but, compared case-insensitively, no
            // longer in the new one. An absent retired file is fine, but one changed locally
            // blocks the update so user edits are not lost.
            var retired = cached == null ? new List<Entry>()
                : cached.Files.Where(e => !release.Files.Any(n => n.Path.Equals(e.Path, StringComparison.OrdinalIgnoreCase))).ToList();
            foreach (var old in retired)
                if (File.Exists(Files.SafePath(root, old.Path)) && !Files.Matches(Files.SafePath(root, old.Path), old))
                    throw new IOException("A retired file has local changes: " + old.Path +
                        ". Move your modified copy outside the installation before updating.");
            // Sorting by length puts a parent before its children, so creating them in order never
            // depends on a deeper folder.
            var missingDirs = release.Directories.Where(p => !Directory.Exists(Files.SafePath(root, p)))
                .OrderBy(p => p.Length).ToList();
            verified = missing.Count == 0 && retired.Count == 0 && missingDirs.Count == 0;
            if (!install) { report(verified ? "Modpack files match the current release."
                : "Files needing repair: " + missing.Count + " • To retire: " + retired.Count + " • Folders: " + missingDirs.Count, 100); return release; }

            // Progress is by bytes. With done = 30 MB, 10 MB of the current file received and
            // total = 80 MB, it reports 50%.
            long total = missing.Sum(e => e.Size), done = 0; var timer = System.Diagnostics.Stopwatch.StartNew();
            foreach (var file in missing)
            {
                cancel.ThrowIfCancellationRequested();
                // The cache is keyed by content hash, so a file verified in an earlier aborted run
                // is reused without downloading again.
                var staged = Internal("cache/" + file.Hash);
                Directory.CreateDirectory(Path.GetDirectoryName(staged));
                if (!Files.Matches(staged, file))
                {
                    var part = staged + ".part"; Files.NoLinks(part);
                    report("Connecting to download: " + file.Path, total == 0 ? 0 : (int)(done * 100.0 / total));
                    try {
                        // Data goes to a .part file capped at the expected size. Direct mode
                        // fetches by path under payload/, signed mode by hash under objects/. Only
                        // a hash-verified part is moved into the cache, and the finally block
                        // removes any leftover part.
                        using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                            source.Get(release.Direct ? "payload/" + file.Path : "objects/" + file.Hash, output, file.Size,
                                cancel, n => report("Downloading: " + file.Path + string.Format(CultureInfo.InvariantCulture, " | {0:F1} / {1:F1} MB",
                                (done + n) / 1048576.0, total / 1048576.0), total == 0 ? 100 : (int)((done + n) * 100.0 / total)));
                        if (!Files.Matches(part, file)) throw new InvalidDataException("Downloaded file SHA-256 mismatch: " + file.Path);
                        if (File.Exists(staged)) File.Delete(staged); File.Move(part, staged);
                    } finally { if (File.Exists(part)) File.Delete(part); }
                } else { report("Using verified cache: " + file.Path, total == 0 ? 100 : (int)((done + file.Size) * 100.0 / total)); }
                done += file.Size;
            }
            report("Downloads ready in " + timer.Elapsed.TotalSeconds.ToString("F1", CultureInfo.InvariantCulture) + " s. Preparing backups...", 100);
            cancel.ThrowIfCancellationRequested();
            // The game is checked again because downloads can take long enough for it to be
            // started meanwhile.
            EnsureStopped();
            // A path is backed up once even when it is both missing and retired, compared
            // case-insensitively.
            var paths = missing.Select(e => e.Path).Concat(retired.Select(e => e.Path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A UTC timestamp plus a GUID keeps each transaction's backup folder distinct.
            var backupRoot = "backups/" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Internal(backupRoot));
            var pendingDoc = new XElement("transaction", new XAttribute("hadState", File.Exists(Internal("installed.xml"))));
            foreach (var missingDirectory in missingDirs) pendingDoc.Add(new XElement("directory", new XAttribute("path", missingDirectory)));
            if (File.Exists(Internal("installed.xml"))) {
                var relative = backupRoot + "/state.xml";
                File.Copy(Internal("installed.xml"), Internal(relative));
                pendingDoc.Add(new XAttribute("stateBackup", relative), new XAttribute("stateHash", Files.HashFile(Internal(relative))));
            }
            int doneFiles = 0;
            foreach (var item in paths)
            {
                // Backups are named by a 1-based counter rather than the game path. The
                // transaction record maps each counter to its path.
                var target = Files.SafePath(root, item); int index = ++doneFiles;
                string tag = index.ToString(CultureInfo.InvariantCulture); bool had = File.Exists(target);
                string relative = backupRoot + "/" + tag;
                var backup = Internal(relative);
                // The copy is checked by hash before the record is trusted. The recorded hash is
                // what Recover later checks the backup against.
                if (had) { File.Copy(target, backup, true); if (Files.HashFile(target) != Files.HashFile(backup)) throw new IOException("The backup does not match the source file: " + item); }
                pendingDoc.Add(new XElement("file", new XAttribute("path", item), new XAttribute("existed", had),
                    new XAttribute("backup", relative), new XAttribute("sha256", had ? Files.HashFile(backup) : "")));
                // originals/ is keyed by the hash of the lower-cased path and written only once
                // per path. It keeps the state from before this launcher first replaced that path,
                // which is restored when the file is later retired.
                var itemHash = Files.Hash(Files.Utf8.GetBytes(item.ToLowerInvariant()));
                var originalBase = Internal("originals/" + itemHash);
                if (!File.Exists(originalBase + ".xml")) { Directory.CreateDirectory(Internal("originals"));
                    if (had) File.Copy(target, originalBase + ".bin", true);
                    // The .xml is written after the .bin copy, so an existing .xml marks a
                    // completed original record and prevents overwriting it.
                    Files.Atomic(originalBase + ".xml", Files.Bytes(new XDocument(new XElement("original", new XAttribute("existed", had), new XAttribute("hash", had ? Files.HashFile(originalBase + ".bin") : ""))))); }
            }
            var transactionBytes = Files.Bytes(new XDocument(pendingDoc));
            Files.Atomic(Internal(backupRoot + "/transaction.xml"), transactionBytes);
            // pending.xml is written after all backups and before any game file changes, so every
            // change below is covered by Recover.
            Files.Atomic(Internal("pending.xml"), transactionBytes);
            // On any failure, including cancellation, the catch block rolls back through Recover
            // and rethrows the original exception.
            try {
                foreach (var directory in missingDirs) { cancel.ThrowIfCancellationRequested(); Directory.CreateDirectory(Files.SafePath(root, directory)); }
                foreach (var file in missing) { cancel.ThrowIfCancellationRequested(); EnsureStopped(); report("Installing: " + file.Path, 95); ReplaceFrom(Internal("cache/" + file.Hash), Files.SafePath(root, file.Path)); }
                // A retired file goes back to its pre-launcher original after a hash check, or is
                // deleted if no file existed at that path before.
                foreach (var old in retired) { cancel.ThrowIfCancellationRequested(); var target = Files.SafePath(root, old.Path); var doc = Files.Xml(File.ReadAllBytes(Internal("originals/" + Files.Hash(Files.Utf8.GetBytes(old.Path.ToLowerInvariant()))+".xml"))).Root;
                    if ((bool)doc.Attribute("existed")) { string original = Internal("originals/" + Files.Hash(Files.Utf8.GetBytes(old.Path.ToLowerInvariant()))+".bin"); if (Files.HashFile(original) != (string)doc.Attribute("hash")) throw new IOException("The original backup is damaged: " + old.Path); ReplaceFrom(original, target); } else if (File.Exists(target)) File.Delete(target); }
                // installed.xml is written before pending.xml is deleted. A crash between the two
                // makes the next run roll back to the previous state instead of keeping
                // half-recorded state.
                Files.Atomic(Internal("installed.xml"), Files.Bytes(new XDocument(new XElement("installed",
                    new XAttribute("mode", direct == null ? "signed" : "directory"),
                    new XElement("manifest", Convert.ToBase64String(bytes)),
                    new XElement("signature", Convert.ToBase64String(signature))))));
                File.Delete(Internal("pending.xml"));
            } catch { Recover(); throw; }
            report("Release " + release.Version + " installed. Ready to play.", 100); return release;
        }

        /// <summary>
        /// Starting the game is allowed only when a verify-only Run matches disk, the installed
        /// digest equals the current release, and main.cs does not mention SyncUpdater.
        /// </summary>
        public void CheckLaunch(System.Threading.CancellationToken cancel)
        {
            var release = Run(false, cancel); var cached = Current();
            if (cached == null || cached.Digest != release.Digest) throw new IOException("Download the current modpack first.");
            cancel.ThrowIfCancellationRequested(); if (!verified) throw new IOException("The modpack needs repair. Use Download / Repair before playing.");
            var bootstrap = Files.SafePath(root, "main.cs");
            if (File.Exists(bootstrap) && File.ReadAllText(bootstrap).IndexOf("SyncUpdater", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new IOException("main.cs contains the legacy SyncUpdater. The publisher must supply a bootstrap without the old updater.");
        }
    }
}
