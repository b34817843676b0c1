/*
 * Tests Program's entry points: the window title, the self-test result file, publishing a signed
 * release and the cases publish refuses, the refused remote test, and the formats of the operation
 * log and the error report. Each test works in a new folder under the temporary "launcher-tests"
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using LifLauncher;
using Xunit;

public class ProgramTests
{
    static string NewFolder() { return Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N")); }

    [Fact]
    public void MainWindowOpensWithTheConfigName()
    {
        using (var window = new MainWindow()) Assert.Equal("MivoRa • Launcher", window.Text);
    }

    [Fact]
    public void SelfTestModePasses()
    {
        string workspace = NewFolder();
        // Self-test mode must exit with 0 and leave a result file in the workspace whose text
        // starts with PASS.
        Assert.Equal(0, Program.Main(new[] { "--self-test", workspace }));
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(workspace, "self-test-result.txt")));
    }

    [Fact]
    public void PublishWritesASignedReleaseAndRefusesReplaysAndTools()
    {
        // The sync folder gets one data file and a new 2048-bit RSA key. The private XML goes to
        // the key file for --publish, and the public XML is kept to check the signature.
        string folder = NewFolder(), sync = Path.Combine(folder, "sync"), output = Path.Combine(folder, "output"), key = Path.Combine(folder, "release-private.xml"), publicKey;
        Directory.CreateDirectory(Path.Combine(sync, "data"));
        File.WriteAllText(Path.Combine(sync, "data", "a.txt"), "modpack data");
        // PersistKeyInCsp false keeps the generated key out of the machine's key container.
        using (var rsa = new RSACryptoServiceProvider(2048)) { rsa.PersistKeyInCsp = false; File.WriteAllText(key, rsa.ToXmlString(true)); publicKey = rsa.ToXmlString(false); }
        // Standard output is captured to read the generation Publish prints; the finally restores
        // it even if the assert fails.
        TextWriter console = Console.Out; var printed = new StringWriter();
        Console.SetOut(printed);
        try { Assert.Equal(0, Program.Main(new[] { "--publish", sync, output, "1", key })); }
        finally { Console.SetOut(console); }
        string generation = printed.ToString().Trim();
        // The current.xml pointer must name the printed generation, and that generation's folder
        // must hold a manifest whose signature ReadRelease accepts with the public key.
        Assert.Equal(generation, (string)Files.Xml(File.ReadAllBytes(Path.Combine(output, "current.xml"))).Root.Attribute("generation"));
        string release = Path.Combine(output, "releases", generation);
        Release manifest = Files.ReadRelease(File.ReadAllBytes(Path.Combine(release, "manifest.xml")), File.ReadAllBytes(Path.Combine(release, "manifest.sig")), publicKey);
        Assert.Equal(1, manifest.Version);
        // Paths use forward slashes, and the file's parent folder is listed on its own as a
        // directory.
        Assert.Equal("data/a.txt", manifest.Files.Single().Path);
        Assert.Equal("data", manifest.Directories.Single());

        // The same version again is refused, and so is a tool inside the sync folder.
        Assert.Equal(1, Program.Main(new[] { "--publish", sync, output, "1", key }));
        // Metadata inside the sync folder is refused before anything is written there.
        Assert.Equal(1, Program.Main(new[] { "--publish", sync, Path.Combine(sync, "meta"), "2", key }));
        // The refused output folder inside sync must not have been created.
        Assert.False(Directory.Exists(Path.Combine(sync, "meta")));
        File.WriteAllText(Path.Combine(sync, "data", "tool.exe"), "MZ");
        // Version 2 is refused only because of tool.exe, and current.xml must still name the first
        // generation, so a refused publish leaves the pointer unchanged.
        Assert.Equal(1, Program.Main(new[] { "--publish", sync, output, "2", key }));
        Assert.Equal(generation, (string)Files.Xml(File.ReadAllBytes(Path.Combine(output, "current.xml"))).Root.Attribute("generation"));
    }

    [Fact]
    public void RemoteTestIsRefusedOnTheReleaseBuild()
    {
        string workspace = NewFolder();
        // The test expects exit code 1 with no workspace folder created.
        Assert.Equal(1, Program.Main(new[] { "--remote-test", workspace }));
        Assert.False(Directory.Exists(workspace));
    }

    [Fact]
    public void OperationLogAndErrorReportTellWhereToLook()
    {
        // The logs path is built the same way Program builds it, and the GUID operation name lets
        // Single find exactly this run's file.
        string operation = Guid.NewGuid().ToString("N"), logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MivoRa", "logs");
        using (var log = new Program.OperationLog(operation)) { log.Report("Downloading the server SHA-256 index...", -1); log.Report("Verifying: main.cs", 50); }
        string[] lines = File.ReadAllLines(Directory.GetFiles(logs, "*-" + operation + "-*.log").Single());
        Assert.EndsWith(" Downloading the server SHA-256 index...", lines[0]);
        Assert.EndsWith(" 50% Verifying: main.cs", lines[1]);

        string game = Path.Combine(NewFolder(), "game");
        var transfer = new IOException("FTP 550: /mivora-index.xml");
        string report = Program.ErrorReport(new IOException("Cannot read mivora-index.xml.\n\n" + transfer.Message, transfer), game);
        // The outer message already quotes the inner one, so "FTP 550" must occur once; splitting
        // on it gives occurrences plus one pieces.
        Assert.Equal(1, report.Split(new[] { "FTP 550" }, StringSplitOptions.None).Length - 1);
        report = Program.ErrorReport(new InvalidDataException("Unsupported server SHA-256 index.", new FormatException("Bad attribute.")), game);
        // An inner message not found in the outer one is appended after a blank line, and both
        // locations follow.
        Assert.StartsWith("Unsupported server SHA-256 index.\n\nBad attribute.", report);
        Assert.Contains(Path.Combine(game, ".lif-launcher", "backups"), report);
        Assert.Contains(logs, report);
    }
}
