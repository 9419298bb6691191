/*
 * Runs JalbeDex.exe under Mono in a fresh install folder, then checks the update it performs
 * through its log and the files it leaves. Each test gets its own temporary root with the app
 * folder inside it, so a package entry that escapes to the root becomes visible, and the root is
 * removed afterwards. The installed host version is varied by copying this test assembly, either
 * as built or byte-patched, in as the host executable.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

namespace JalbeDex.Tests
{
    /// <summary>
    /// Runs JalbeDex.exe under Mono in a fresh install folder made by stubs/install, with the
    /// stand-ins up.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each test instance keeps tests from sharing a folder.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "jalbedex-" + Guid.NewGuid().ToString("N"));
        readonly string folder;

        public UpdateTests()
        {
            folder = Path.Combine(root, "app");
            string repo = AppContext.BaseDirectory;
            // Walks up from the test output folder until it finds the solution file, in order to
            // locate the install script.
            while (!File.Exists(Path.Combine(repo, "Solution.slnx")))
                repo = Path.GetDirectoryName(repo);
            Start("bash", $"\"{Path.Combine(repo, "stubs", "install")}\" \"{folder}\"");
        }

        public void Dispose() => Directory.Delete(root, true);

        static void Start(string program, string arguments, string directory = null)
        {
            var info = new ProcessStartInfo(program, arguments) { WorkingDirectory = directory ?? "" };
            // Mono then resolves paths without regard to case or to backslash separators, so the
            // program's Windows-style paths work.
            info.Environment["MONO_IOMAP"] = "all";
            using var process = Process.Start(info);
            // Waiting for the process to end makes sure the log is complete before it is read.
            process.WaitForExit();
        }

        string RunJalbeDex()
        {
            Start("mono", "JalbeDex.exe", folder);
            // Single throws if the run left no log or more than one.
            return File.ReadAllText(Directory.GetFiles(folder, "JalbeDex_*.log").Single());
        }

        [Fact]
        public void Update_UnpacksThePackageInsideTheFolderAndRegistersCalreNo()
        {
            string log = RunJalbeDex();

            Assert.Contains("JalbeDex (1.0.0.0): RUN", log);
            Assert.Contains("JalbeDex: END", log);
            Assert.True(File.Exists(Path.Combine(folder, "CalreNo.dll")));
            Assert.True(File.Exists(Path.Combine(folder, "LEEME.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "Ayuda", "CobroQR.txt")));
            // The package entry ../fuera.txt would land in root; instead it is skipped and logged.
            Assert.Contains("Se omite \"../fuera.txt\"", log);
            Assert.False(File.Exists(Path.Combine(root, "fuera.txt")));
            // The downloaded package does not stay in the folder.
            Assert.False(File.Exists(Path.Combine(folder, "301.zip")));
            // RegisterEVRALIX.bat is started, not waited for.
            string registered = Path.Combine(folder, "RegisterEVRALIX.log");
            // Polls up to 50 times at 100 ms each, five seconds in all.
            for (int i = 0; i < 50 && !File.Exists(registered); i++)
                Thread.Sleep(100);
            Assert.Contains("RegisterEVRALIX CalreNo.dll", File.ReadAllText(registered));
        }

        [Fact]
        public void Update_StopsWhenTheInstalledVersionIsNewer()
        {
            File.Copy(typeof(UpdateTests).Assembly.Location, Path.Combine(folder, "EVRALIXMarket.exe"));

            string log = RunJalbeDex();

            // 9.9.9 is above 301, so the update stops before connecting.
            Assert.Contains("La versión actual (9.9.9) de EVRALIXMarket es superior a la disponible en la descarga (301)", log);
            Assert.DoesNotContain("Conectandose", log);
            Assert.False(File.Exists(Path.Combine(folder, "CalreNo.dll")));
        }

        [Fact]
        public void Update_ComparesTheInstalledVersionPartByPart()
        {
            // This assembly with its version 9.9.9 rewritten as 2.100: older than 3.0.1, though its
            // digits joined make 2100.
            byte[] host = File.ReadAllBytes(typeof(UpdateTests).Assembly.Location);
            // Both texts are 5 UTF-16 characters long, so the patch keeps every offset in the
            // file. The version text is searched for as UTF-16 bytes.
            byte[] from = Encoding.Unicode.GetBytes("9.9.9"), to = Encoding.Unicode.GetBytes("2.100");
            for (int i = 0; i <= host.Length - from.Length; i++)
                if (host.AsSpan(i, from.Length).SequenceEqual(from))
                    to.CopyTo(host, i);
            File.WriteAllBytes(Path.Combine(folder, "EVRALIXMarket.exe"), host);

            string log = RunJalbeDex();

            Assert.DoesNotContain("La versión actual", log);
            // Compared part by part, 2 is below 3, so the update goes on and CalreNo.dll is
            // unpacked.
            Assert.True(File.Exists(Path.Combine(folder, "CalreNo.dll")));
        }

        [Fact]
        public void Update_EndsWhenTheHostConfigurationIsMissing()
        {
            File.Delete(Path.Combine(folder, "EVRALIXMarket.exe.config"));

            string log = RunJalbeDex();

            // Without the host's configuration the update is cancelled, and the run still reaches
            // its END line.
            Assert.Contains("No se encuentra el archivo EVRALIXMarket.exe.config", log);
            Assert.Contains("Proceso de actualización cancelado", log);
            Assert.Contains("JalbeDex: END", log);
        }
    }
}
