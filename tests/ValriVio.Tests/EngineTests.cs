/*
 * Exercises Engine end to end against a private temporary folder: installing built zips, updating,
 * applying a single executable, uninstalling, choosing a payload version, downloading from a local
 * HTTP server and switching text language. Each test gets a fresh root under the temp path,
 * created in the constructor and deleted in Dispose, and installs into a Dordabex folder inside
 * it. The Install helper always passes Engine the result of a fresh Detect, so a second install
 * sees the first one as the existing install.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ValriVio.Tests
{
    // Engine as SetupWindow calls it. Under Mono the registry is emulated and
    // sc.exe, schtasks.exe and msiexec are missing; msi.dll is stubs/msi.c.
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// A Progress with no handler accepts reports and drops them.
        /// </summary>
        static readonly IProgress<Progress> Quiet = new Progress<Progress>();
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own uniquely named root.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "valrivio-" + Guid.NewGuid().ToString("N"));
        string Dir => Path.Combine(_root, "Dordabex");

        public EngineTests() => Directory.CreateDirectory(_root);
        public void Dispose() => Directory.Delete(_root, true);

        string Zip(params string[] entries)
        {
            string zip = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".zip");
            // using var disposes the archive when the method returns, which writes the zip out
            // before the caller opens the path.
            using var za = ZipFile.Open(zip, ZipArchiveMode.Create);
            // Each entry's content is its own name, so Zip("a.dll") yields an entry a.dll holding
            // the text a.dll.
            foreach (var e in entries)
                using (var w = new StreamWriter(za.CreateEntry(e).Open())) w.Write(e);
            return zip;
        }

        void Install(string payload, Version version) =>
            Engine.Install(payload, version, new Engine.Options { Dir = Dir }, Engine.Detect(), Quiet);

        [Fact]
        public void InstallUnpacksThePackageAndWritesTheUninstallEntry()
        {
            Install(Zip("Dordabex.exe", "Dordabex.dll"), new Version(1, 2, 0));

            Assert.True(File.Exists(Path.Combine(Dir, "Dordabex.dll")));
            Assert.True(File.Exists(Path.Combine(Dir, "setup.exe")));
            // files.txt lists the package entries in archive order, one per line.
            Assert.Equal(new[] { "Dordabex.exe", "Dordabex.dll" }, File.ReadAllLines(Path.Combine(Dir, "files.txt")));
            var found = Engine.Detect();
            Assert.Equal(Dir, found.Dir);
            Assert.Equal(new Version(1, 2, 0), found.Version);
        }

        [Fact]
        public void UpdateDropsFilesTheNewPackageNoLongerHas()
        {
            Install(Zip("Dordabex.exe", "old.dll"), new Version(1, 0, 0));
            // The second install replaces the first, and old.dll, missing from the new package,
            // must be gone afterwards.
            Install(Zip("Dordabex.exe", "new.dll"), new Version(1, 1, 0));

            Assert.False(File.Exists(Path.Combine(Dir, "old.dll")));
            Assert.True(File.Exists(Path.Combine(Dir, "new.dll")));
            Assert.Equal(new Version(1, 1, 0), Engine.Detect().Version);
        }

        [Fact]
        public void ApplyInstallsAHandedOverExecutable()
        {
            string file = Path.Combine(_root, "Dordabex-3.0.0.exe");
            File.WriteAllText(file, "abc");

            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Engine.HashOf(file));
            // The content is not a program, so the version comes from the 3.0.0 in the file name;
            // the single file is installed as Dordabex.exe.
            Install(file, Engine.PayloadVersion(file, null));

            Assert.Equal("abc", File.ReadAllText(Path.Combine(Dir, "Dordabex.exe")));
            Assert.Equal(new Version(3, 0, 0), Engine.Detect().Version);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UninstallRemovesTheAppAndKeepsTheDataOnlyWhenAsked(bool keepData)
        {
            Install(Zip("Dordabex.exe"), new Version(1, 0, 0));
            // Settings live outside the install folder, under the machine-wide application data
            // folder.
            string settings = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), "Dordabex", "settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            File.WriteAllText(settings, "{}");

            Engine.Uninstall(Engine.Detect(), keepData, Quiet);

            Assert.False(Directory.Exists(Dir));
            Assert.False(Engine.Detect().Any);
            // With keepData true the settings file survives; with false it is deleted along with
            // the app.
            Assert.Equal(keepData, File.Exists(settings));
        }

        [Theory]
        [InlineData("Dordabex.exe", "../outside.txt")]
        [InlineData("readme.txt")]
        public void APackageThatLeavesTheFolderOrLacksTheAppIsRefused(params string[] entries)
        {
            // Both cases must be refused with the ErrBadFile key: an entry that climbs out with
            // ../, and a package without Dordabex.exe.
            var e = Assert.Throws<SetupException>(() => Install(Zip(entries), new Version(1, 0, 0)));

            Assert.Equal("ErrBadFile", e.Key);
            Assert.False(File.Exists(Path.Combine(Dir, "outside.txt")));
        }

        [Fact]
        public void PayloadVersionPrefersTheGivenVersionThenTheFileThenTheName()
        {
            string named = Path.Combine(_root, "Dordabex-4.3.2.exe");
            File.WriteAllText(named, "not a program");
            string built = Path.Combine(_root, "Dordabex-9.9.9.exe");
            File.Copy(typeof(Engine).Assembly.Location, built);

            // A given version string wins, and "2.5" comes back padded to three parts as 2.5.0.
            Assert.Equal(new Version(2, 5, 0), Engine.PayloadVersion(named, "2.5"));
            // A copy of the engine's own assembly carries an embedded version, 1.0.0, which wins
            // over the 9.9.9 in its name.
            Assert.Equal(new Version(1, 0, 0), Engine.PayloadVersion(built, null));
            Assert.Equal(new Version(4, 3, 2), Engine.PayloadVersion(named, null));
            // An empty given version and a name without one fall back to 0.0.0.
            Assert.Equal(new Version(0, 0, 0), Engine.PayloadVersion(Path.Combine(_root, "Dordabex.zip"), ""));
        }

        [Fact]
        public async Task DownloadFetchesTheFileAndChecksItsHash()
        {
            var body = Encoding.UTF8.GetBytes("Dordabex package " + Guid.NewGuid());
            using var http = new Server(body);
            var m = new Manifest { Version = "5.0.1", Url = http.Url + "Dordabex.zip", Size = body.Length };
            File.WriteAllBytes(Path.Combine(_root, "body"), body);
            // The expected hash is computed with HashOf itself from a copy of the body.
            m.Sha256 = Engine.HashOf(Path.Combine(_root, "body"));

            string file = await Engine.DownloadAsync(m, Quiet, CancellationToken.None);
            Assert.Equal(body, File.ReadAllBytes(file));

            m.Version = "5.0.2";
            m.Sha256 = new string('0', 64);
            var e = await Assert.ThrowsAsync<SetupException>(() => Engine.DownloadAsync(m, Quiet, CancellationToken.None));
            Assert.Equal("ErrBadFile", e.Key);
            // A failed hash check leaves no partial .part file beside the download.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(file), "*.part"));
        }

        [Fact]
        public void StringsFollowTheChosenLanguage()
        {
            // Persian is process-wide static state, so its value is saved here and restored in the
            // finally for the other tests.
            bool was = Strings.Persian;
            try
            {
                Strings.Persian = false;
                Assert.Equal("Not enough disk space: 12 MB more is needed.", Strings.F("ErrDiskFull", 12));
                Strings.Persian = true;
                Assert.Equal("فضای دیسک کافی نیست: 12 مگابایت دیگر لازم است.", Strings.F("ErrDiskFull", 12));
            }
            finally { Strings.Persian = was; }
        }

        // Serves one body on 127.0.0.1 until disposed.
        sealed class Server : IDisposable
        {
            readonly HttpListener _listener = new HttpListener();
            public readonly string Url;

            public Server(byte[] body)
            {
                // Binding port 0 lets the system pick a free port; the probe is stopped so
                // HttpListener can take that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
                probe.Stop();
                _listener.Prefixes.Add(Url);
                _listener.Start();
                Task.Run(async () =>
                {
                    // Every request, whatever its path, gets the same body. Once Dispose closes
                    // the listener, the pending wait fails and the loop task ends.
                    while (_listener.IsListening)
                    {
                        var c = await _listener.GetContextAsync();
                        c.Response.ContentLength64 = body.Length;
                        await c.Response.OutputStream.WriteAsync(body, 0, body.Length);
                        c.Response.Close();
                    }
                });
            }

            public void Dispose() => _listener.Close();
        }
    }
}
