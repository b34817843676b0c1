/*
 * Runs the Updater against a local modpack server. A class fixture starts a Python server script
 * on a fresh temporary folder and waits until the FTP address from the embedded config accepts TCP
 * connections. Each test builds an Updater the way the launcher does, over a new game folder that
 * holds only a placeholder client file. The tests check that verifying changes nothing, that a
 * repairing download installs every release file after backing up the old client, and that launch
 * is refused until then.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using LifLauncher;
using Xunit;

/// <summary>
/// Starts the stand-in modpack server (stubs/modpack_server.py) and waits until the shipped
/// config's FTP address answers.
/// </summary>
public sealed class ModpackServer : IDisposable
{
    readonly Process server;
    public ModpackServer()
    {
        // The repository root is four folders above the test binaries; the server script path is
        // relative to it.
        string repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        string served = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
        // The working directory is the repository root so the relative script path resolves, and
        // each fixture serves its own new temporary folder.
        server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "stubs/modpack_server.py " + served) { WorkingDirectory = repository, UseShellExecute = false });
        var ftp = new Uri((string)ModpackTests.Config().Attribute("ftp"));
        // Retries every 100 ms and rethrows the SocketException after the 301st failed attempt,
        // roughly 30 seconds in all.
        for (int tries = 0; ; tries++)
        {
            try { using (new TcpClient(ftp.Host, ftp.Port)) return; }
            catch (SocketException) { if (tries == 300) throw; Thread.Sleep(100); }
        }
    }
    /// <summary>
    /// Ends the server when the test class finishes, unless it has already exited.
    /// </summary>
    public void Dispose() { if (!server.HasExited) server.Kill(); }
}

public class ModpackTests : IClassFixture<ModpackServer>
{
    internal static XElement Config() { return Files.Xml(Files.Utf8.GetBytes(Program.Resource("launcher.config.xml"))).Root; }

    // Joined as MainWindow.Work joins them: the embedded config, a DirectorySource, an Updater.
    static Updater Join(string game, List<string> reports)
    {
        XElement c = Config();
        // The user defaults to "anonymous", and the password falls back to testPassword, then to
        // an empty string.
        string user = (string)c.Attribute("user") ?? "anonymous", password = (string)c.Attribute("password") ?? (string)c.Attribute("testPassword") ?? "";
        // TLS is used unless the config sets tls to false; an anonymous login with no password
        // sends "launcher@", the usual anonymous FTP password.
        var source = new DirectorySource((string)c.Attribute("ftp"), ((bool?)c.Attribute("tls")) ?? true, user, user == "anonymous" && password.Length == 0 ? "launcher@" : password);
        // The callback keeps only the message and drops the percent; the tests assert on the last
        // message reported.
        return new Updater(game, source, Program.Resource("release-public.xml"), (s, p) => reports.Add(s));
    }

    static string GameFolder()
    {
        string game = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(game);
        File.WriteAllText(Path.Combine(game, "yo_cm_client.exe"), "vanilla client");
        return game;
    }

    [Fact]
    public void VerifyReportsWhatNeedsRepairAndChangesNothing()
    {
        string game = GameFolder(); var reports = new List<string>();
        // Run(false) is expected only to report: the last report lists files needing repair, and
        // the folder still holds just the untouched client.
        using (Updater updater = Join(game, reports)) updater.Run(false, CancellationToken.None);
        Assert.StartsWith("Files needing repair: ", reports.Last());
        Assert.Equal(new[] { Path.Combine(game, "yo_cm_client.exe") }, Directory.GetFiles(game));
        Assert.Equal("vanilla client", File.ReadAllText(Path.Combine(game, "yo_cm_client.exe")));
    }

    [Fact]
    public void DownloadRepairInstallsTheModpackAfterBackingUp()
    {
        string game = GameFolder(); var reports = new List<string>();
        using (Updater updater = Join(game, reports))
        {
            Release release = updater.Run(true, CancellationToken.None);
            // Every release entry must match on disk at its safe path. The original client text
            // must appear somewhere under the backups tree. A later verify run must then report a
            // full match.
            Assert.All(release.Files, e => Assert.True(Files.Matches(Files.SafePath(game, e.Path), e)));
            Assert.Contains(Directory.GetFiles(Path.Combine(game, ".lif-launcher", "backups"), "*", SearchOption.AllDirectories), p => File.ReadAllText(p) == "vanilla client");
            updater.Run(false, CancellationToken.None);
        }
        Assert.Equal("Modpack files match the current release.", reports.Last());
    }

    [Fact]
    public void PlayIsRefusedUntilTheModpackIsInstalled()
    {
        string game = GameFolder(); var reports = new List<string>();
        using (Updater updater = Join(game, reports))
        {
            // Before any install, CheckLaunch throws an IOException with this exact message; after
            // Run(true) it returns without throwing.
            Assert.Equal("Download the current modpack first.", Assert.Throws<IOException>(() => updater.CheckLaunch(CancellationToken.None)).Message);
            updater.Run(true, CancellationToken.None);
            updater.CheckLaunch(CancellationToken.None);
        }
    }
}
