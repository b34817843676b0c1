/*
 * Starts the launcher window when given no arguments, and otherwise runs one command-line mode: a
 * self-test, a remote download test, or publishing a signed release. In those modes a usage error
 * or any other failure is printed to standard error and gives exit code 1. The class also reads
 * embedded text resources and writes one log file per operation. It builds the error text shown to
 * the user, which names the game's backups folder and the logs folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace LifLauncher
{
    public static class Program
    {
        // The settings folder MainWindow keeps game-path.txt in; each operation logs beneath it.
        static readonly string Logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MivoRa", "logs");

        [STAThread]
        public static int Main(string[] args)
        {
            // With no arguments Main returns 0 once the window closes; the try/catch below covers
            // only the command-line modes, so exceptions from the window are not turned into exit
            // code 1.
            if (args.Length == 0) { Application.EnableVisualStyles(); Application.Run(new MainWindow()); return 0; }
            try
            {
                // Each mode needs an exact argument count. For --publish, VERSION is parsed with
                // the invariant culture, KEYFILE is read as text, and the two optional paths
                // become null when absent. Any mismatch falls through to the usage exception,
                // whose message the catch prints.
                if (args[0] == "--self-test" && args.Length == 2) SelfTests.Run(args[1]);
                else if (args[0] == "--remote-test" && args.Length == 2) SelfTests.RemoteDownload(args[1]);
                else if (args[0] == "--publish" && args.Length >= 5 && args.Length <= 7)
                    Console.WriteLine(Publisher.Publish(args[1], args[2], long.Parse(args[3], CultureInfo.InvariantCulture), File.ReadAllText(args[4]),
                        args.Length > 5 ? args[5] : null, args.Length > 6 ? args[6] : null));
                else throw new ArgumentException("Usage: launcher [--self-test DIR | --remote-test DIR | --publish SYNC OUTPUT VERSION KEYFILE [CLIENT-EXE] [BOOTSTRAP]]");
                return 0;
            }
            catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
        }

        public static string Resource(string name)
        {
            // The name must match a manifest resource in this assembly exactly; the whole resource
            // is decoded with Files.Utf8.
            using (Stream stream = typeof(Program).Assembly.GetManifestResourceStream(name))
            using (StreamReader reader = new StreamReader(stream, Files.Utf8)) return reader.ReadToEnd();
        }

        /// <summary>
        /// One timestamped log file per operation, so a failed run can be reviewed after the
        /// dialog is closed.
        /// </summary>
        public sealed class OperationLog : IDisposable
        {
            readonly StreamWriter writer;
            public OperationLog(string operation)
            {
                Directory.CreateDirectory(Logs);
                // The name joins a UTC timestamp to the second, the operation name and the first 8
                // hex digits of a new GUID, so two runs of one operation in the same second still
                // get separate files. AutoFlush writes each line as it is reported, before
                // Dispose.
                writer = new StreamWriter(Path.Combine(Logs, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + operation + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".log"), false, Files.Utf8) { AutoFlush = true };
            }
            /// <summary>
            /// A negative percent leaves the percentage out: Report("x", -1) writes "&lt;time&gt;
            /// x" and Report("x", 50) writes "&lt;time&gt; 50% x".
            /// </summary>
            public void Report(string message, int percent)
            { writer.WriteLine(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + (percent < 0 ? "" : " " + percent + "%") + " " + message); }
            public void Dispose() { writer.Dispose(); }
        }

        public static string ErrorReport(Exception error, string game)
        {
            // Each inner message is checked against all text gathered so far, so a message quoted
            // by any earlier level is skipped, not only one quoted by the outer exception.
            var text = new StringBuilder(error.Message);
            // Inner messages that the outer one already quotes are not repeated.
            for (Exception inner = error.InnerException; inner != null; inner = inner.InnerException)
                if (text.ToString().IndexOf(inner.Message, StringComparison.Ordinal) < 0) text.Append("\n\n").Append(inner.Message);
            // The backups path is built from the game folder passed in, and the logs path is the
            // shared folder, each on its own line.
            return text.Append("\n\nBackups: ").Append(Path.Combine(game, ".lif-launcher", "backups")).Append("\nLogs: ").Append(Logs).ToString();
        }
    }
}
