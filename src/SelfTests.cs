/*
 * Runs the launcher's update pipeline end to end against throwaway fixture folders, and stops with
 * an exception that names the first behaviour that failed. Run builds a signed feed on disk with
 * Feed and serves it to Updater through LocalSource. It then walks through install, repair,
 * rollback, replay and tamper rejection, path checks, cancellation and journal recovery, and
 * finally calls IndexedDirectoryTests. The indexed tests and the FtpSource checks use TestFtp, a
 * minimal loopback FTP server whose Downloads counter lets each step assert how many RETR requests
 * it caused. RemoteDownload instead runs Updater against the FTP server named in the embedded
 * config, and each scenario writes a PASS summary file only after all of its assertions held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace LifLauncher
{
    public static class SelfTests
    {
        /// <summary>
        /// Requires a password or testPassword attribute in the embedded launcher config and a
        /// workspace folder that does not exist yet. It installs the published release, checks each
        /// listed file's hash and each listed directory, and runs a verify pass. It then edits the
        /// first .txt file and repairs it, expecting the edited text among the backups named "1".
        /// </summary>
        public static void RemoteDownload(string workspace)
        {
            XElement cfg = Files.Xml(Files.Utf8.GetBytes(Program.Resource("launcher.config.xml"))).Root;
            // The string cast yields null for a missing attribute, so ?? falls through to
            // testPassword; if both are missing or empty the command ends here.
            string pass = (string)cfg.Attribute("password") ?? (string)cfg.Attribute("testPassword");
            if (string.IsNullOrEmpty(pass))
                throw new InvalidOperationException("This command requires an explicit test build.");
            // Refusing an existing folder keeps the repair and backup steps below away from any
            // folder that already holds data.
            if (Directory.Exists(workspace))
                throw new IOException("Use a new, isolated test directory.");
            Directory.CreateDirectory(workspace);
            // A placeholder with the client executable's name is placed before the first run; its
            // text content cannot start as a program.
            File.WriteAllText(Path.Combine(workspace, "yo_cm_client.exe"),
                "Launcher backup test fixture - never executable");
            // The explicit bool cast throws when the tls attribute is absent, so the config must
            // carry it.
            DirectorySource source = new DirectorySource(
                (string)cfg.Attribute("ftp"), (bool)cfg.Attribute("tls"),
                (string)cfg.Attribute("user"), pass);
            // The embedded public release document goes where the local tests pass an RSA public
            // key XML.
            string official = Program.Resource("release-public.xml");
            Release result;
            using (Updater updater = new Updater(workspace, source, official, (m, p) => { }))
            {
                // Run(true) installs; the Run(false) call further down only verifies, as the local
                // tests show it leaves files untouched.
                result = updater.Run(true, CancellationToken.None);
                foreach (Entry e in result.Files)
                    Assert(Files.Matches(Files.SafePath(workspace, e.Path), e), "remote downloaded file hash");
                foreach (string empty in result.Directories)
                    Assert(Directory.Exists(Files.SafePath(workspace, empty)), "remote empty directory");
                // This verify right after install is run only for its exceptions; its result is
                // discarded.
                updater.Run(false, CancellationToken.None);
                // FirstOrDefault returns null when the release has no .txt file, and then the
                // repair and backup checks are skipped.
                Entry txt = result.Files.FirstOrDefault(e => e.Path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase));
                if (txt != null)
                {
                    File.WriteAllText(Files.SafePath(workspace, txt.Path), "Local change for mandatory backup test");
                    updater.Run(true, CancellationToken.None);
                    Assert(Files.Matches(Files.SafePath(workspace, txt.Path), txt), "remote repair");
                    // Backup files named "1" are searched at any depth under
                    // .lif-launcher/backups, and one holding the edited text is enough; if the
                    // folder is missing, GetFiles throws and the command fails.
                    Assert(Directory.GetFiles(Path.Combine(workspace, ".lif-launcher/backups"), "1", SearchOption.AllDirectories)
                        .Any(p => File.ReadAllText(p) == "Local change for mandatory backup test"), "remote repair backup");
                }
            }
            // Written after the Updater is disposed, so the file appears only when every earlier
            // step succeeded.
            File.WriteAllText(Path.Combine(workspace, "download-test-result.txt"),
                "PASS: remote FTP download, signed manifest, SHA-256 of every file, empty directories, verify, repair and backup. No game executable was started.\n"
                + "Files: " + result.Files.Count + "\nFolders: " + result.Directories.Count);
        }
        /// <summary>
        /// Serves feed files straight from disk under Root. The whole file is read before the limit
        /// check, so an oversized file throws InvalidDataException before any byte reaches output,
        /// and progress is reported once with the full length.
        /// </summary>
        sealed class LocalSource : ISource
        {
            public string Root;

            public void Get(string p, Stream output, long limit, CancellationToken c, Action<long> progress)
            {
                c.ThrowIfCancellationRequested();
                // SafePath maps p under Root; the path tests in Run expect it to throw for inputs
                // such as "../escape".
                byte[] bytes = File.ReadAllBytes(Files.SafePath(Root, p));
                // A file exactly limit bytes long is allowed; with limit 1, a two-byte file
                // throws.
                if (bytes.LongLength > limit) throw new InvalidDataException();
                output.Write(bytes, 0, bytes.Length);
                progress(bytes.Length);
            }
        }
        /// <summary>
        /// Single-threaded loopback FTP server that serves one control connection at a time.
        /// Binding to port 0 lets the OS pick a free port, which is read back into Port for
        /// building URLs.
        /// </summary>
        sealed class TestFtp : IDisposable
        {
            TcpListener listener;
            Thread worker;
            string root;

            public int Port;

            /// <summary>
            /// Counts RETR commands, including those answered 550; it is incremented on the server
            /// thread and read from the test thread.
            /// </summary>
            int downloads;
            /// <summary>
            /// CompareExchange with equal values is an atomic read that leaves the count unchanged.
            /// </summary>
            public int Downloads { get { return Interlocked.CompareExchange(ref downloads, 0, 0); } }

            /// <summary>
            /// The connection being served, kept so that Dispose can close it and unblock a
            /// ReadLine in Serve.
            /// </summary>
            TcpClient active;

            public TestFtp(string dir)
            {
                root = dir;
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // A background thread, so a server that fails to end in time does not keep the
                // process alive.
                worker = new Thread(Serve);
                worker.IsBackground = true;
                worker.Start();
            }
            /// <summary>
            /// Accepts clients one after another, and each session starts with current directory
            /// "/" and no data listener. The outer loop ends only through an exception, which the
            /// catch clauses below swallow.
            /// </summary>
            void Serve()
            {
                try
                {
                    while (true)
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    using (StreamReader reader = new StreamReader(stream))
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        active = client;
                        TcpListener data = null;
                        string current = "/";
                        // FTP replies end in CRLF, and AutoFlush sends each reply at once because
                        // the client waits for it before its next command.
                        writer.NewLine = "\r\n"; writer.AutoFlush = true;
                        writer.WriteLine("220 test fixture");
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Splitting at the first space only keeps any spaces inside the
                            // argument.
                            string[] parts = line.Split(new[] { ' ' }, 2);
                            string cmd = parts[0], arg = parts.Length > 1 ? parts[1] : "";
                            // Commands match case-sensitively. CWD appends "/" before resolving,
                            // so "data" from "/" becomes "/data/". Any other command is logged to
                            // unsupported-ftp-command.txt in the served root and answered 502.
                            if (cmd == "USER") writer.WriteLine("331 Password required");
                            else if (cmd == "PASS") writer.WriteLine("230 Logged in");
                            else if (cmd == "PWD") writer.WriteLine("257 \"/\"");
                            else if (cmd == "TYPE" || cmd == "OPTS") writer.WriteLine("200 OK");
                            else if (cmd == "CWD") { current = new Uri(new Uri("ftp://localhost" + current), arg.TrimEnd('/') + "/").AbsolutePath; writer.WriteLine("250 Directory changed"); }
                            else if (cmd == "PASV")
                            {
                                // A PASV listener that no RETR used is stopped before the new one
                                // replaces it.
                                if (data != null) data.Stop();
                                data = new TcpListener(IPAddress.Loopback, 0);
                                data.Start();
                                int port = ((IPEndPoint)data.LocalEndpoint).Port;
                                // The port is sent as a high and a low byte: port 50000 gives
                                // 195,80, because 195*256+80 = 50000.
                                writer.WriteLine("227 Entering Passive Mode (127,0,0,1," + (port / 256) + "," + (port % 256) + ")");
                            }
                            else if (cmd == "RETR")
                            {
                                // Incremented before the existence check, so a RETR for a missing
                                // file still counts.
                                Interlocked.Increment(ref downloads);
                                // The argument is resolved against the current directory,
                                // unescaped and stripped of its leading slash before SafePath; for
                                // example, current "/data/" with arg "a.xml" gives "data/a.xml".
                                string local = Files.SafePath(root, Uri.UnescapeDataString(new Uri(new Uri("ftp://localhost" + current), arg).AbsolutePath.TrimStart('/')));
                                if (!File.Exists(local)) writer.WriteLine("550 File unavailable");
                                else
                                {
                                    // The whole file is loaded before the 150 reply is sent.
                                    byte[] bytes = File.ReadAllBytes(local);
                                    writer.WriteLine("150 Opening data");
                                    // The client must send PASV before each RETR. Closing the
                                    // passive connection marks the end of the file for the client.
                                    using (TcpClient passive = data.AcceptTcpClient()) using (NetworkStream payload = passive.GetStream()) payload.Write(bytes, 0, bytes.Length);
                                    // Each PASV listener carries a single transfer.
                                    data.Stop(); data = null;
                                    writer.WriteLine("226 Complete");
                                }
                            }
                            else if (cmd == "QUIT") { writer.WriteLine("221 Bye"); break; }
                            else { File.AppendAllText(Path.Combine(root, "unsupported-ftp-command.txt"), cmd + "\n"); writer.WriteLine("502 Unsupported"); }
                        }
                        // Stops a leftover data listener when the client quits or disconnects.
                        if (data != null) data.Stop();
                    }
                }
                catch (SocketException) { }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                // A session that ends after Stop returns to Accept, which then reports "Not listening".
                catch (InvalidOperationException) { }
            }
            /// <summary>
            /// Stopping the listener and closing the active client unblocks Accept and ReadLine,
            /// whose socket, IO, disposed or not-listening exceptions end Serve; Join waits at most three seconds.
            /// </summary>
            public void Dispose() { listener.Stop(); if (active != null) active.Close(); worker.Join(3000); }
        }

        
        /// <summary>
        /// Throws a plain Exception prefixed "TEST FAILED:", which ends the whole run at the first
        /// failed check.
        /// </summary>
        static void Assert(bool ok, string name) { if (!ok) throw new Exception("TEST FAILED: " + name); }
        /// <summary>
        /// Passes only if action throws, and any exception type counts as a rejection.
        /// </summary>
        static void Reject(Action action, string name) { bool rejected = false; try { action(); } catch { rejected = true; } Assert(rejected, name); }
        /// <summary>
        /// Publishes a format-2 release into root. Each entry's UTF-8 text goes to
        /// payload/&lt;path&gt;, and a manifest lists its path, size and SHA-256. The manifest and
        /// an RSA SHA256 signature made with the private key XML are stored under
        /// releases/&lt;manifest hash&gt;/, and current.xml then points at that generation and
        /// version.
        /// </summary>
        static void Feed(string root, long version, string key, Dictionary<string, string> data)
        {
            XDocument m = new XDocument(new XElement("release",
                new XAttribute("format", "2"), new XAttribute("version", version)));
            foreach (var kv in data)
            {
                byte[] b = Files.Utf8.GetBytes(kv.Value); string h = Files.Hash(b);
                Files.Atomic(Files.SafePath(root, "payload/" + kv.Key), b);
                m.Root.Add(new XElement("file", new XAttribute("path", kv.Key),
                    new XAttribute("size", b.Length), new XAttribute("sha256", h)));
            }
            // The generation name is the hash of the exact manifest bytes, so any change to the
            // manifest moves it to a different folder.
            byte[] manifest = Files.Bytes(m); string gen = Files.Hash(manifest);
            Files.Atomic(Files.SafePath(root, "releases/" + gen + "/manifest.xml"), manifest);
            using (RSACryptoServiceProvider r = Files.Rsa(key)) Files.Atomic(
                Files.SafePath(root, "releases/" + gen + "/manifest.sig"), r.SignData(manifest, "SHA256"));
            // current.xml is written after the manifest and signature it refers to.
            Files.Atomic(Files.SafePath(root, "current.xml"),
                Files.Bytes(new XDocument(new XElement("current", new XAttribute("generation", gen),
                    new XAttribute("version", version)))));
        }
        /// <summary>
        /// All steps share one game folder and one feed, and each scenario depends on the state
        /// left by the one before, so reordering them changes what is being asserted. A random
        /// eight-character subfolder keeps repeated runs apart.
        /// </summary>
        public static void Run(string workspace)
        {
            Directory.CreateDirectory(workspace);
            string folder = Path.Combine(workspace, Guid.NewGuid().ToString("N").Substring(0, 8)),
                game = Path.Combine(folder, "game"), feed = Path.Combine(folder, "feed");
            Directory.CreateDirectory(game); Directory.CreateDirectory(feed);
            File.WriteAllText(Path.Combine(game, "yo_cm_client.exe"), "TEST FIXTURE - NEVER EXECUTE");
            File.WriteAllText(Path.Combine(game, "main.cs"), "// vanilla bootstrap fixture");
            // GameFolder is expected to strip surrounding quotes, map a pasted executable path to
            // its folder and accept a file URL. The URL form can keep a trailing separator, hence
            // the TrimEnd.
            Assert(MainWindow.GameFolder("\"" + game + "\"") == Path.GetFullPath(game), "quoted pasted game folder");
            Assert(MainWindow.GameFolder(Path.Combine(game, "yo_cm_client.exe")) == Path.GetFullPath(game), "pasted game executable");
            Assert(MainWindow.GameFolder(new Uri(Path.GetFullPath(game) + Path.DirectorySeparatorChar).AbsoluteUri).TrimEnd(Path.DirectorySeparatorChar) == Path.GetFullPath(game), "file URL game folder");
            // A web address must throw.
            Reject(() => MainWindow.GameFolder("https://mivora.net/"), "website is not a game folder");
            Directory.CreateDirectory(Path.Combine(game, "data"));
            File.WriteAllText(Path.Combine(game, "data", "a.xml"), "original");
            string private_, public_;
            // A throwaway 2048-bit key pair; PersistKeyInCsp false keeps it out of the key store,
            // and private_ holds the full key XML.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                rsa.PersistKeyInCsp = false; private_ = rsa.ToXmlString(true);
            }
            // Reloading the private XML and exporting with false yields the public half that
            // Updater checks signatures against.
            using (RSACryptoServiceProvider rsa = Files.Rsa(private_)) public_ = rsa.ToXmlString(false);
            LocalSource source = new LocalSource { Root = feed }; Action<string, int> progress = (s, p) => { };
            Dictionary<string, string> one = new Dictionary<string, string> { { "data/a.xml", "first" }, { "data/new.xml", "new" } };
            Feed(feed, 1, private_, one);
            // A verify against version 1 must leave data/a.xml reading "original".
            using (Updater u = new Updater(game, source, public_, progress)) u.Run(false, CancellationToken.None);
            Assert(File.ReadAllText(Path.Combine(game, "data/a.xml")) == "original", "verify is read-only");
            using (Updater u = new Updater(game, source, public_, progress)) u.Run(true, CancellationToken.None);
            Assert(File.ReadAllText(Path.Combine(game, "data/a.xml")) == "first", "install");
            string state = Path.Combine(game, ".lif-launcher");
            // The pre-install content "original" must survive in a backup named "1".
            Assert(Directory.GetFiles(Path.Combine(state, "backups"), "1", SearchOption.AllDirectories).Any(p => File.ReadAllText(p) == "original"), "backup before overwrite");

            // Files can have the same size as the expected version; only SHA-256 proves integrity.
            File.WriteAllText(Path.Combine(game, "data/a.xml"), "xxxxx");
            // Installing again from the unchanged version-1 feed is the repair step.
            using (Updater u = new Updater(game, source, public_, progress)) u.Run(true, CancellationToken.None);
            Assert(File.ReadAllText(Path.Combine(game, "data/a.xml")) == "first", "same-size corruption repaired");
            // Both backups must now exist: the earlier "original" and the replaced "xxxxx".
            Assert(Directory.GetFiles(Path.Combine(state, "backups"), "1", SearchOption.AllDirectories).Any(p => File.ReadAllText(p) == "xxxxx"), "preserve every replaced local version");

            Dictionary<string, string> two = new Dictionary<string, string> { { "data/a.xml", "second" } };
            // Version 2 drops data/new.xml and changes a.xml to "second".
            Feed(feed, 2, private_, two);
            bool failedOnce = false;
            // Throws on the first progress message that starts with "Installing", breaking the
            // update partway through; the flag lets later runs pass.
            using (Updater u = new Updater(game, source, public_, (s, p) => {
                if (s.StartsWith("Installing") && !failedOnce) { failedOnce = true; throw new IOException("Simulated disk failure"); }
            })) Reject(() => u.Run(true, CancellationToken.None), "rollback on installation failure");
            // After the failed run, both version-1 files must be back as they were.
            Assert(File.ReadAllText(Path.Combine(game, "data/a.xml")) == "first" && File.Exists(Path.Combine(game, "data/new.xml")), "rollback restores prior version");
            using (Updater u = new Updater(game, source, public_, progress)) u.Run(true, CancellationToken.None);
            // Version 2 no longer lists new.xml, which version 1 added with no local copy before
            // it, so the file is removed.
            Assert(!File.Exists(Path.Combine(game, "data/new.xml")), "retire only managed added file");
            // Republishing version 1 with a valid signature must still be refused while version 2
            // is installed.
            Feed(feed, 1, private_, one);
            using (Updater u = new Updater(game, source, public_, progress))
                Reject(() => u.Run(true, CancellationToken.None), "reject replay");

            // Version 3 lists only other.xml, so a.xml leaves the managed set and its pre-install
            // content "original" returns.
            Feed(feed, 3, private_, new Dictionary<string, string> { { "data/other.xml", "third" } });
            using (Updater u = new Updater(game, source, public_, progress)) u.Run(true, CancellationToken.None);
            Assert(File.ReadAllText(Path.Combine(game, "data/a.xml")) == "original", "retirement restores vanilla");
            // The current generation is read so that its signed manifest can be altered in place
            // and then restored.
            string generation = (string)Files.Xml(File.ReadAllBytes(Path.Combine(feed, "current.xml"))).Root.Attribute("generation");
            string manifestPath = Path.Combine(feed, "releases", generation, "manifest.xml");
            byte[] manifest = File.ReadAllBytes(manifestPath);
            // Changed text plus a trailing space means neither the signature nor the folder's hash
            // matches the bytes any more.
            File.WriteAllText(manifestPath, File.ReadAllText(manifestPath).Replace("third", "wrong") + " ");
            using (Updater u = new Updater(game, source, public_, progress))
                Reject(() => u.Run(true, CancellationToken.None), "reject tampered manifest");
            // Restores the exact original bytes so that later steps see a valid feed.
            File.WriteAllBytes(manifestPath, manifest);
            // Parent escapes, drive-absolute paths, reserved device names, trailing dots,
            // backslashes, the launcher's state folder and colons must all throw.
            string[] paths = { "../escape", "C:/escape", "data/CON.txt", "data/a.", "data\\x", ".lif-launcher/state", "data/a:b" };
            foreach (string path in paths) Reject(() => Files.SafePath(game, path), "path validation");

            using (CancellationTokenSource cancel = new CancellationTokenSource())
            {
                // The token is cancelled before Run starts, so Run must throw.
                cancel.Cancel();
                using (Updater u = new Updater(game, source, public_, progress))
                    Reject(() => u.Run(true, cancel.Token), "cancellation");
            }

            // Version 4 is signed over "fourth", but the payload is then overwritten with
            // "broken", so the fetched bytes fail the manifest hash.
            Feed(feed, 4, private_, new Dictionary<string, string> { { "data/other.xml", "fourth" } });
            string corrupt = Path.Combine(feed, "payload/data/other.xml");
            File.WriteAllText(corrupt, "broken");
            using (Updater u = new Updater(game, source, public_, progress))
                Reject(() => u.Run(true, CancellationToken.None), "corrupt download");
            // The installed version-3 file must stay in place.
            Assert(File.ReadAllText(Path.Combine(game, "data/other.xml")) == "third", "corrupt download cannot replace installed file");
            using (TestFtp ftp = new TestFtp(feed))
            {
                // The fifth argument is a separate payload base URL; the first Get checks that a
                // path under payload/ still reaches the corrupted payload file.
                FtpSource remote = new FtpSource("ftp://127.0.0.1:" + ftp.Port + "/", false,
                    "anonymous", "test@", "ftp://127.0.0.1:" + ftp.Port + "/payload/");
                using (MemoryStream buffer = new MemoryStream())
                {
                    // 1 << 14 sets a 16384-byte limit.
                    remote.Get("payload/data/other.xml", buffer, 1 << 14, CancellationToken.None, n => { });
                    Assert(Files.Utf8.GetString(buffer.ToArray()) == "broken", "direct FTP payload path");
                }
                using (MemoryStream buffer = new MemoryStream())
                {
                    remote.Get("current.xml", buffer, 1 << 14, CancellationToken.None, n => { });
                    Assert(buffer.ToArray().SequenceEqual(File.ReadAllBytes(Path.Combine(feed, "current.xml"))),
                        "FTP passive transfer");
                }
                // With a one-byte limit, the multi-byte current.xml must be refused.
                using (MemoryStream buffer = new MemoryStream())
                    Reject(() => remote.Get("current.xml", buffer, 1, CancellationToken.None, n => { }), "FTP length limit");
            }

            // Copying the transaction.xml whose path sorts last into pending.xml simulates a crash
            // during an update, and Recover must clear it.
            string expected = File.ReadAllText(Directory.GetFiles(Path.Combine(state, "backups"), "transaction.xml", SearchOption.AllDirectories).OrderBy(p => p).Last());
            File.WriteAllText(Path.Combine(state, "pending.xml"), expected);
            using (Updater u = new Updater(game, source, public_, progress)) u.Recover();
            Assert(!File.Exists(Path.Combine(state, "pending.xml")), "restart recovers journal");
            // Runs inside the same random folder, so its fixtures sit beside Run's.
            SelfTests.IndexedDirectoryTests(folder);
            File.WriteAllText(Path.Combine(workspace, "self-test-result.txt"),
                "PASS: verify, install, per-update backups, same-size repair, rollback, retirement, replay rejection, signature rejection, path validation, cancellation, corrupt payload, FTP transfer/limit, restart recovery.\nFixtures: " + folder);
        }
        /// <summary>
        /// Describes the feed folder as it is on disk: each subfolder as a directory element, and
        /// each file except the index itself with its size and SHA-256, using relative
        /// forward-slash paths. Nothing is signed. Calling it again after an edit refreshes sizes
        /// and hashes.
        /// </summary>
        static void WriteIndex(string feed)
        {
            XElement root = new XElement("release", new XAttribute("format", "2"),
                new XAttribute("version", 1), new XAttribute("launcherIndex", 1));
            // Substring(feed.Length + 1) removes the feed path and its separator, so feed must not
            // end with a separator.
            foreach (string dir in Directory.GetDirectories(feed, "*", SearchOption.AllDirectories).OrderBy(p => p))
                root.Add(new XElement("directory", new XAttribute("path", dir.Substring(feed.Length + 1).Replace('\\', '/'))));
            foreach (string file in Directory.GetFiles(feed, "*", SearchOption.AllDirectories).OrderBy(p => p))
            {
                if (Path.GetFileName(file) == "mivora-index.xml") continue;
                root.Add(new XElement("file", new XAttribute("path", file.Substring(feed.Length + 1).Replace('\\', '/')),
                    new XAttribute("size", new FileInfo(file).Length), new XAttribute("sha256", Files.HashFile(file))));
            }
            File.WriteAllBytes(Path.Combine(feed, "mivora-index.xml"), Files.Bytes(new XDocument(root)));
        }
        /// <summary>
        /// Serves a plain folder with an unsigned index through TestFtp, and Updater receives an
        /// empty key string here. Downloads counts the index and payload RETRs for each step: one
        /// per verify or launch check, plus one for each file that has to be fetched.
        /// </summary>
        static void IndexedDirectoryTests(string root)
        {
            string feed = Path.Combine(root, "indexed-feed"), game = Path.Combine(root, "indexed-game");
            Directory.CreateDirectory(Path.Combine(feed, "data"));
            Directory.CreateDirectory(Path.Combine(feed, "empty"));
            Directory.CreateDirectory(game);
            File.WriteAllText(Path.Combine(game, "yo_cm_client.exe"), "vanilla fixture");
            // Three files differ from the game (the executable, main.cs and data/a.xml), so
            // install expects the index plus three downloads, which brings the total from 1 to 5.
            File.WriteAllText(Path.Combine(feed, "yo_cm_client.exe"), "updated fixture");
            File.WriteAllText(Path.Combine(feed, "main.cs"), "// standalone");
            string text = Path.Combine(feed, "data/a.xml"), installed = Path.Combine(game, "data/a.xml");
            File.WriteAllText(text, "first");
            WriteIndex(feed);
            Action<string, int> progress = (s, p) => { };
            using (TestFtp ftp = new TestFtp(feed))
            {
                DirectorySource src = new DirectorySource("ftp://127.0.0.1:" + ftp.Port + "/", false, "anonymous", "test@");
                using (Updater u = new Updater(game, src, "", progress)) u.Run(false, CancellationToken.None);
                // Verify fetched only the index and installed nothing.
                Assert(ftp.Downloads == 1 && !File.Exists(installed), "indexed verify downloads only one index, no payload");
                using (Updater u = new Updater(game, src, "", progress)) u.Run(true, CancellationToken.None);
                Assert(ftp.Downloads == 5 && File.ReadAllText(installed) == "first", "indexed install downloads index and three changed files");
                Assert(Directory.Exists(Path.Combine(game, "empty")), "indexed empty directory");
                // The index must not be copied into the game folder.
                Assert(!File.Exists(Path.Combine(game, "mivora-index.xml")), "index is not installed as game data");
                int before = ftp.Downloads;
                using (Updater u = new Updater(game, src, "", progress)) u.Run(false, CancellationToken.None);
                Assert(ftp.Downloads == before + 1, "repeat verify has zero payload downloads");
                before = ftp.Downloads;
                // CheckLaunch fetches the index and nothing else.
                using (Updater u = new Updater(game, src, "", progress)) u.CheckLaunch(CancellationToken.None);
                Assert(ftp.Downloads == before + 1, "play checks index without downloading payload");
                File.WriteAllText(installed, "xxxxx");
                using (Updater u = new Updater(game, src, "", progress))
                    Reject(() => u.CheckLaunch(CancellationToken.None), "play refuses local corruption");
                File.WriteAllText(installed, "xxxxx");
                before = ftp.Downloads;
                using (Updater u = new Updater(game, src, "", progress)) u.Run(true, CancellationToken.None);
                // The correct bytes come from the cache filled by the install, so only the index
                // is fetched.
                Assert(ftp.Downloads == before + 1 && File.ReadAllText(installed) == "first", "repair from verified cache has zero payload downloads");
                File.WriteAllText(installed, "xxxxx");
                // Cache entries are named by their SHA-256; overwriting this one makes repair find
                // the copy bad and fetch the file again.
                string cached = Path.Combine(game, ".lif-launcher/cache", Files.HashFile(text));
                File.WriteAllText(cached, "xxxxx");
                before = ftp.Downloads;
                using (Updater u = new Updater(game, src, "", progress)) u.Run(true, CancellationToken.None);
                Assert(ftp.Downloads == before + 2 && File.ReadAllText(installed) == "first", "corrupt cache downloads only damaged file");
                // "other" is five bytes like "first", so only the hash shows the change.
                File.WriteAllText(text, "other"); WriteIndex(feed);
                before = ftp.Downloads;
                using (Updater u = new Updater(game, src, "", progress)) u.Run(true, CancellationToken.None);
                Assert(ftp.Downloads == before + 2 && File.ReadAllText(installed) == "other", "same-size server change downloads only changed file");
                // The index records "third" but the server holds "wrong" of the same size; the
                // download must fail its hash and leave no .part file behind.
                File.WriteAllText(text, "third"); WriteIndex(feed);
                File.WriteAllText(text, "wrong");
                using (Updater u = new Updater(game, src, "", progress))
                    Reject(() => u.Run(true, CancellationToken.None), "reject bytes inconsistent with index");
                Assert(File.ReadAllText(installed) == "other" && Directory.GetFiles(Path.Combine(game, ".lif-launcher/cache"), "*.part").Length == 0,
                    "failed download preserves installation and cleans partial");
                // Without the index, the run must fail after that single RETR, which is counted
                // even though it is answered 550.
                File.Delete(Path.Combine(feed, "mivora-index.xml"));
                before = ftp.Downloads;
                using (Updater u = new Updater(game, src, "", progress))
                    Reject(() => u.Run(false, CancellationToken.None), "missing index stops without scanning FTP");
                Assert(ftp.Downloads == before + 1, "missing index does not fall back to full download");
                // A 512 KiB payload gives a transfer that the callback below cancels when the
                // first "Downloading: " message arrives.
                File.WriteAllText(text, new string('a', 512 * 1024)); WriteIndex(feed);
                using (CancellationTokenSource cancel = new CancellationTokenSource())
                {
                    using (Updater u = new Updater(game, src, "",
                        (s, p) => { if (s.StartsWith("Downloading: ")) cancel.Cancel(); }))
                        Reject(() => u.Run(true, cancel.Token), "cancel indexed transfer");
                    Assert(cancel.IsCancellationRequested && File.ReadAllText(installed) == "other" &&
                        Directory.GetFiles(Path.Combine(game, ".lif-launcher/cache"), "*.part").Length == 0,
                        "cancel preserves game and cleans partial");
                }
            }
            // Written only after TestFtp is disposed and every check above has passed.
            File.WriteAllText(Path.Combine(root, "indexed-test-result.txt"), "PASS: Verify=1 index/0 payload; cached repair=1 index/0 payload; damaged cache or changed server file=1 index/1 payload; same-size change, empty directories, mismatch, cancellation and missing index checked.");
        }
    }
}
