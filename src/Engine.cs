/*
 * Installs, updates and removes a Windows desktop app together with its watchdog service, and
 * reads back what is already installed. FetchManifestAsync picks whichever HTTP route answers
 * first, parses the manifest and accepts it only after its signature verifies. DownloadAsync then
 * uses that same route to fetch the payload and checks its size and SHA-256 against the signed
 * values. Install stops the running app, removes older MSI installs and copies the payload into
 * place. It then writes the Add/Remove Programs entry, registers or removes the service and lays
 * out shortcuts. Uninstall undoes the same pieces, and every step logs through Log and sends
 * progress through IProgress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ValriVio
{
    /// <summary>
    /// Install / update / uninstall. The package comes from a manifest that is
    /// checked with its ECDSA signature before anything runs.
    /// </summary>
    static class Engine
    {
        /// <summary>
        /// Base address, also written into the uninstall entry as the about link and the help-link
        /// prefix.
        /// </summary>
        public const string Site = "https://dordabex.example";

        /// <summary>
        /// Queried on both HTTP routes by FetchManifestAsync; a network failure on the main host
        /// retries the same path on the mirror.
        /// </summary>
        const string ManifestUrl = "https://dordabex.example/api/app/update?channel=stable";

        // The update signing key as a SPKI DER block; its last 65 bytes are the
        // uncompressed P-256 point.
        const string UpdateKeySpki =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMQnG0rQfEYoP0HIsv3XhpwJMCr0w" +
            "wCyiYITEGkUzA0NOQdjAlUPYBbpKsSKxT6qLjJXWLB6dIJ+BIaSj/DD1xA==";

        /// <summary>
        /// Registry path under HKLM (64-bit view) that Detect reads and WriteUninstallEntry and
        /// Uninstall write and delete.
        /// </summary>
        const string UninstallKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Dordabex";

        // Upgrade code of the older MSI-based installs, which are removed on install.
        const string MsiUpgradeCode = "{F2597F01-E03B-4076-9899-64BB9A4BB09B}";

        /// <summary>
        /// File name of the main executable; Unpack rejects any package that lacks it at its root.
        /// </summary>
        public const string AppExe = "Dordabex.exe";
        /// <summary>
        /// Name of the copy of this setup kept in the install folder; the uninstall strings in the
        /// registry point at it.
        /// </summary>
        public const string SetupExe = "setup.exe";
        /// <summary>
        /// Lists the paths the last package install wrote, relative to the install folder and one
        /// per line. Its presence marks a package-based install, which gets the guard service.
        /// </summary>
        const string FileList = "files.txt";

        /// <summary>
        /// Name of a scheduled task that Launch runs instead of starting the executable itself;
        /// when null or empty, Launch starts the app directly.
        /// </summary>
        public static string LaunchTask;

        // While set, log lines are also copied to the temp folder.
        static bool Uninstalling;

        // Watchdog service for the app. Stopped for updates, removed for uninstall.
        const string GuardService = "DordabexGuard";
        /// <summary>
        /// sc.exe failure syntax: the failure count resets after 86400 s (one day), and the first
        /// three failures restart the service after 5 s, 5 s and 60 s.
        /// </summary>
        const string GuardFailureActions = "reset= 86400 actions= restart/5000/restart/5000/restart/60000";

        /// <summary>
        /// Returns 0 while a product with this upgrade code exists at the given index, so Detect
        /// loops until a non-zero result ends the enumeration.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiEnumRelatedProducts(string upgradeCode, int reserved,
                                                 int index, StringBuilder productCode);

        /// <summary>
        /// Fills value with the named product property; len is the buffer size on input. Any
        /// non-zero result is treated by MsiInfo as "no value".
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiGetProductInfo(string product, string property,
                                            StringBuilder value, ref int len);

        /// <summary>
        /// Fallback install folder that Detect checks when neither the registry nor MSI names a
        /// folder.
        /// </summary>
        public static string DefaultDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         "Dordabex");

        /// <summary>
        /// Builds one HTTP route, with or without the system proxy, wrapped in the mirror-retry
        /// handler.
        /// </summary>
        static HttpClient CreateHttp(bool proxy)
        {
            var h = new HttpClient(new OtherDomain(
                new HttpClientHandler { UseProxy = proxy }));
            // The proxy route gives up sooner, so the direct route still has time.
            h.Timeout = TimeSpan.FromSeconds(proxy ? 12 : 25);
            // The user agent carries this assembly's version, or nothing after the slash when it
            // has none.
            h.DefaultRequestHeaders.UserAgent.ParseAdd(
                "ValriVio/" + typeof(Engine).Assembly.GetName().Version?.ToString());
            return h;
        }

        // Two routes: through the user's proxy, and directly. The first one that
        // answers the manifest request is used for the later steps.
        static readonly HttpClient ViaProxy = CreateHttp(true);
        /// <summary>
        /// Built without a proxy, so it can still reach the server when the configured proxy is
        /// broken.
        /// </summary>
        static readonly HttpClient Direct = CreateHttp(false);
        /// <summary>
        /// Starts as the proxy route; FetchManifestAsync replaces it with the route that delivered
        /// the manifest, so DownloadAsync should run after it.
        /// </summary>
        static HttpClient Http = ViaProxy; // whichever worked, for the later steps

        // A GET to the main host that fails to connect or times out is retried
        // once on the alternate host, with the same path and headers.
        sealed class OtherDomain : DelegatingHandler
        {
            public OtherDomain(HttpMessageHandler inner) : base(inner) { }
            /// <summary>
            /// Only GET requests to the main host get the fallback; every other request passes
            /// through unchanged.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(
                HttpRequestMessage request, CancellationToken ct)
            {
                var uri = request.RequestUri;
                if (uri == null || request.Method != HttpMethod.Get
                    || !uri.Host.Equals("dordabex.example", StringComparison.OrdinalIgnoreCase))
                    return await base.SendAsync(request, ct).ConfigureAwait(false);

                try
                {
                    // Exceptions other than connection failures or cancellations, and any
                    // cancellation already signalled on ct, propagate without a retry.
                    return await base.SendAsync(request, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested
                    && (ex is HttpRequestException || ex is OperationCanceledException))
                {
                    // Only the host changes; the scheme, port, path and query are kept.
                    var other = new UriBuilder(uri) { Host = "dordabex-mirror.example" }.Uri;
                    // A fresh request is built because the original HttpRequestMessage has already
                    // been sent; GET requests carry no body to copy.
                    var retry = new HttpRequestMessage(HttpMethod.Get, other);
                    foreach (var h in request.Headers)
                        retry.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    // A failure on the mirror propagates to the caller, so each request tries at
                    // most two hosts.
                    return await base.SendAsync(retry, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Opened in the 64-bit view so a 32-bit process reads and writes the same key as 64-bit
        /// tools.
        /// </summary>
        static RegistryKey Hklm => RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine, RegistryView.Registry64);

        // ——— detection ———

        public static Installed Detect()
        {
            // Detect fills the result in order: registry uninstall entry, then MSI products, then
            // the default folder, then the executable's file version. Each source only fills what
            // the earlier ones left empty.
            var r = new Installed();
            try
            {
                // Any registry error is swallowed and leaves Dir and Version unset for the later
                // sources.
                using var k = Hklm.OpenSubKey(UninstallKey);
                if (k != null)
                {
                    r.Dir = k.GetValue("InstallLocation") as string;
                    Version.TryParse(k.GetValue("DisplayVersion") as string ?? "", out r.Version);
                }
            }
            catch { }

            // 39 characters fit a braced 38-character product GUID plus its terminator.
            var code = new StringBuilder(39);
            for (int i = 0; MsiEnumRelatedProducts(MsiUpgradeCode, 0, i, code) == 0; i++)
            {
                string c = code.ToString();
                // Every related MSI product is recorded so Install and Uninstall can remove each
                // one, even when the registry entry already gave a version.
                r.MsiCodes.Add(c);

                if (r.Version == null)
                {
                    // Only the first MSI product found supplies version and folder; later ones
                    // find Version set, unless the first had no parsable version.
                    Version.TryParse(MsiInfo(c, "VersionString"), out r.Version);
                    string d = MsiInfo(c, "InstallLocation");
                    if (!string.IsNullOrEmpty(d)) r.Dir = d.TrimEnd('\\');
                }
            }

            // No registry or MSI record: the default folder counts when the app is there.
            if (r.Dir == null && File.Exists(Path.Combine(DefaultDir, AppExe)))
                r.Dir = DefaultDir;

            // Version from the executable's resource, used when neither the registry nor MSI gave
            // one.
            if (r.Version == null && r.Exe != null && File.Exists(r.Exe))
                Version.TryParse(FileVersionInfo.GetVersionInfo(r.Exe).FileVersion ?? "", out r.Version);

            // Normalised to three parts, so versions from every source compare alike.
            if (r.Version != null) r.Version = Trim(r.Version);
            return r;
        }

        static Version Trim(Version v) => new Version(v.Major, v.Minor, Math.Max(v.Build, 0));

        // ——— the manifest ———

        public static async Task<Manifest> FetchManifestAsync(CancellationToken ct)
        {
            // Tries the proxy route first and then the direct one; json stays null when both fail.
            string json = null;
            foreach (var c in new[] { ViaProxy, Direct })
            {
                try
                {
                    using var res = await c.GetAsync(ManifestUrl, ct).ConfigureAwait(false);
                    res.EnsureSuccessStatusCode();
                    json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The route that answered is kept for DownloadAsync.
                    Http = c;
                    break;
                }
                catch (Exception ex) when (!(ex is OperationCanceledException) || !ct.IsCancellationRequested)
                {
                    // The filter swallows every failure except a cancellation the caller
                    // requested, which propagates out of the loop.
                    continue; // this route failed — try the next one
                }
            }
            if (json == null)
                throw new SetupException("ErrNetwork");
            // Unparsable JSON is reported like a network failure, because a proxy or captive page
            // can return non-JSON with a success status.
            Manifest m;
            try
            {
                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
                m = (Manifest)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(ms);
            }
            catch
            {
                throw new SetupException("ErrNetwork");
            }
            // A manifest whose fields or signature fail is a bad file, not a network error.
            if (m == null || !Valid(m))
                throw new SetupException("ErrBadFile");

            // A nested package entry, when present and itself valid, replaces the top-level
            // download.
            var pkg = m.Package;
            if (pkg != null)
            {
                // The package takes the manifest's version before validation, because the version
                // is part of the signed text and the cache file name.
                pkg.Version = m.Version;
                if (Valid(pkg)) return pkg;
            }
            // Without a valid package the top-level entry, already validated, is the download.
            return m;
        }

        /// <summary>
        /// Checks the fields before the signature. The version must parse, the size must be
        /// positive, the hash must be 64 characters, and the URL must sit under the main host's
        /// https address.
        /// </summary>
        static bool Valid(Manifest m)
        {
            if (!Version.TryParse(m.Version ?? "", out _)
                || m.Size <= 0
                || (m.Sha256 ?? "").Length != 64
                || !(m.Url ?? "").StartsWith("https://dordabex.example/", StringComparison.Ordinal))
                return false;

            // The hash is lowercased in place before verification, so the signed text and later
            // comparisons with HashOf both use lowercase hex.
            m.Sha256 = m.Sha256.ToLowerInvariant();
            return SignatureOk(m);
        }

        /// <summary>
        /// Decided by extension alone: a .zip is a package, and anything else is a bare executable.
        /// </summary>
        public static bool IsPackage(string file) =>
            file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

        // A given version wins; a bare executable then gets it from its own
        // version resource, and the filename is the last guess.
        public static Version PayloadVersion(string file, string given)
        {
            // For example, given "3.4" returns 3.4.0 regardless of the file.
            if (Version.TryParse(given ?? "", out Version v))
                return Trim(v);

            // Zip packages have no version resource, so only a bare executable is asked for one.
            if (!IsPackage(file)
                && Version.TryParse(FileVersionInfo.GetVersionInfo(file).FileVersion ?? "", out v))
                return Trim(v);

            // The first dotted triple in the file name. For example, "setup-2.5.1.exe" yields
            // 2.5.1, and a name without one yields 0.0.0.
            var m = Regex.Match(Path.GetFileName(file), @"(\d+\.\d+\.\d+)");
            return m.Success && Version.TryParse(m.Groups[1].Value, out v)
                ? v : new Version(0, 0, 0);
        }

        // The manifest is only trusted when its ECDSA signature checks out against the
        // public key compiled in here.
        static bool SignatureOk(Manifest m)
        {
            try
            {
                // The last 65 bytes of the DER key are the point: a 0x04 prefix, then 32 bytes of
                // X and 32 bytes of Y.
                var der = Convert.FromBase64String(UpdateKeySpki);
                var point = der.Skip(der.Length - 65).ToArray();
                if (point[0] != 0x04) return false;
                var ep = new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint
                    {
                        X = point.Skip(1).Take(32).ToArray(),
                        Y = point.Skip(33).Take(32).ToArray()
                    }
                };
                using var ec = ECDsa.Create(ep);
                // The signed text joins version, URL, hash and size with '|' under a fixed prefix
                // and v1 tag. Changing any field, or the hash case, breaks verification.
                var data = Encoding.UTF8.GetBytes(
                    $"dordabex-update|v1|{m.Version}|{m.Url}|{m.Sha256}|{m.Size}");
                // A missing signature decodes to zero bytes and fails the length check.
                var sig = Convert.FromBase64String(m.Signature ?? "");
                // 64 bytes is r and s concatenated, 32 bytes each, which is the default signature
                // format VerifyData expects for P-256.
                return sig.Length == 64
                    && ec.VerifyData(data, sig, HashAlgorithmName.SHA256);
            }
            catch { return false; }
        }

        // ——— files ———

        static string CacheDir => Path.Combine(Path.GetTempPath(), "ValriVio");

        // A cached file whose hash already matches the manifest is used as it is.
        public static async Task<string> DownloadAsync(Manifest m,
            IProgress<Progress> progress, CancellationToken ct)
        {
            // The cache file name depends only on version and extension, so a second run for the
            // same version can reuse a finished download.
            Directory.CreateDirectory(CacheDir);
            string file = Path.Combine(CacheDir, "Dordabex-" + m.Version +
                (IsPackage(m.Url) ? ".zip" : ".exe"));
            if (File.Exists(file) && HashOf(file) == m.Sha256)
                return file;

            // The data goes to a .part file and is renamed only after the hash matches, so a
            // half-finished download never looks complete.
            string tmp = file + ".part";
            try
            {
                using var res = await Http.GetAsync(m.Url,
                    HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                res.EnsureSuccessStatusCode();
                using var src = await res.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write,
                                               FileShare.None, 65536, true);
                // Copies in 64 KB blocks and aborts as soon as more bytes arrive than the signed
                // size.
                var buf = new byte[65536];
                long got = 0;
                var sw = Stopwatch.StartNew();
                double lastReport = -1;
                // Every read gets 30 s to come back; a stalled read ends with
                // OperationCanceledException instead of hanging.
                using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
                while (true)
                {
                    // Re-arming the timer on each pass restarts the 30 s window, so only a single
                    // slow read cancels, not a long total download.
                    stall.CancelAfter(TimeSpan.FromSeconds(30));
                    int n = await src.ReadAsync(buf, 0, buf.Length, stall.Token).ConfigureAwait(false);
                    if (n <= 0) break;
                    // Writes use the caller's token only; the stall timer guards reads.
                    await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                    got += n;
                    if (got > m.Size)
                        throw new SetupException("ErrBadFile");   // more data than the signed size

                    double secs = sw.Elapsed.TotalSeconds;
                    // Progress is throttled to at most one report per 0.1 s of elapsed time.
                    if (secs - lastReport >= 0.1)
                    {
                        lastReport = secs;
                        double downloaded = got / 1048576.0;
                        double total = m.Size / 1048576.0;
                        // The rate stays 0 for the first 0.3 s to avoid huge early figures. For
                        // example, 5 MB of a 20 MB file after 2 s reports 0.25 and 2.5 MB/s.
                        double rate = secs > 0.3 ? downloaded / secs : 0;
                        progress.Report(new Progress
                        {
                            Stage = "Downloading",
                            Fraction = (double)got / m.Size,
                            Detail = Strings.F("DownloadDetail",
                                Math.Round(downloaded, 1), Math.Round(total, 1), Math.Round(rate, 1))
                        });
                    }
                }
            }
            catch (SetupException) { throw; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { throw new SetupException("ErrNetwork"); }

            // A download that ended short of the signed size also fails here, because its hash
            // cannot match.
            progress.Report(new Progress { Stage = "Checking", Fraction = 1 });
            if (HashOf(tmp) != m.Sha256)
            {
                TryDelete(tmp);
                throw new SetupException("ErrBadFile");
            }
            // The old cached file is removed first because File.Move does not overwrite.
            TryDelete(file);
            File.Move(tmp, file);
            return file;
        }

        /// <summary>
        /// Lowercase hex without dashes, 64 characters, matching the form Valid stores in Sha256.
        /// </summary>
        public static string HashOf(string file)
        {
            using var fs = File.OpenRead(file);
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        // ——— install ———

        public sealed class Options
        {
            public string Dir;
            public bool DesktopShortcut;
            public bool KeepShortcuts;
        }

        /// <summary>
        /// Runs the steps in a set order. It stops the app, removes MSI installs and puts the
        /// payload in place. Then it keeps a setup copy, clears an old folder and writes the
        /// registry entry. Last come the guard service, stale entries and shortcuts.
        /// </summary>
        public static void Install(string payload, Version version, Options o,
                                   Installed old, IProgress<Progress> progress)
        {
            // Without an earlier package install there is no file list, and the run counts as a
            // first install for desktop shortcut placement.
            bool firstTime = old == null || old.Dir == null
                   || !File.Exists(Path.Combine(old.Dir, FileList));

            progress.Report(new Progress { Stage = "Closing", Fraction = -1 });
            // Stops the service and processes without the firewall cleanup, so the files can be
            // overwritten.
            StopApp(old, false);

            // Older MSI-based installs are removed with their own uninstaller first.
            if (old.MsiCodes.Count > 0)
            {
                progress.Report(new Progress { Stage = "RemovingOld", Fraction = -1 });
                foreach (var code in old.MsiCodes)
                    Run("msiexec.exe", $"/x {code} /qn /norestart", 180);
            }

            progress.Report(new Progress { Stage = "Installing", Fraction = -1 });
            // The executable path is built before copying because the registry entry, service and
            // shortcuts all point at it.
            Directory.CreateDirectory(o.Dir);
            string exe = Path.Combine(o.Dir, AppExe);

            if (IsPackage(payload))
            {
                InstallPackage(payload, o.Dir);
            }
            else
            {
                // Copy with retries, because a process just killed may still hold the file for a
                // moment.
                Retry(() => File.Copy(payload, exe, true));
                // A bare executable does not carry its old siblings with it.
                foreach (var p in new[] { "*.pdb", "*_cor3.dll" })
                    foreach (var f in Directory.GetFiles(o.Dir, p)) TryDelete(f);
                // Removing the list means the next steps treat the folder as a bare-executable
                // install, so the guard service gets removed.
                TryDelete(Path.Combine(o.Dir, FileList));
            }

            // A copy of this setup stays in the folder as its uninstaller.
            string self = typeof(Engine).Assembly.Location;
            string setup = Path.Combine(o.Dir, SetupExe);
            // Skipped when setup already runs from the install folder, where copying onto itself
            // would fail.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(setup),
                               StringComparison.OrdinalIgnoreCase))
                Retry(() => File.Copy(self, setup, true));

            // Installed into another folder: the old copy goes.
            if (old.Dir != null && !string.Equals(old.Dir.TrimEnd('\\'), o.Dir.TrimEnd('\\'),
                                                  StringComparison.OrdinalIgnoreCase))
            {
                // Only the executable and setup copy are removed from the old folder; the folder
                // itself goes only when nothing else is left in it.
                TryDelete(Path.Combine(old.Dir, AppExe));
                TryDelete(Path.Combine(old.Dir, SetupExe));
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(old.Dir).Any()) Directory.Delete(old.Dir);
                }
                catch { }
            }

            // Written after the files are in place, so EstimatedSize counts the new contents.
            WriteUninstallEntry(o.Dir, exe, version);
            // Only package installs, marked by the file list, get the guard service.
            if (File.Exists(Path.Combine(o.Dir, FileList)))
                RegisterGuard(o.Dir);
            else
                RemoveGuard();
            // Stale startup entries are cleared after the files are written, so their targets can
            // be compared with the new executable path.
            CleanStale(o.Dir);

            string menu = Path.Combine(Environment.GetFolderPath(
                              Environment.SpecialFolder.CommonPrograms), "Dordabex.lnk");
            string pub = Path.Combine(Environment.GetFolderPath(
                              Environment.SpecialFolder.CommonDesktopDirectory), "Dordabex.lnk");
            // The Start menu shortcut is always written, even when the desktop options are off.
            Shortcut(menu, exe);

            string perUser = Path.Combine(Environment.GetFolderPath(
                              Environment.SpecialFolder.DesktopDirectory), "Dordabex.lnk");

            if (o.KeepShortcuts)
            {
                // Existing desktop shortcuts are renewed where they are; a first
                // install gets a public one unless the user already has their own.
                bool pubExisted = File.Exists(pub);
                // For example, on an update where only the user's own desktop shortcut exists,
                // that one is renewed and no public one is added.
                if (pubExisted || (firstTime && !File.Exists(perUser)))
                    Shortcut(pub, exe);
                if (File.Exists(perUser))
                    Shortcut(perUser, exe);
            }
            else if (o.DesktopShortcut)
            {
                Shortcut(pub, exe);
            }
            else
            {
                // With both options off, only the public desktop shortcut is removed; a per-user
                // one is left as it is.
                TryDelete(pub);
            }
        }

        /// <summary>
        /// Checks for room, unpacks through a staging subfolder of the install folder, and always
        /// removes the stage afterwards.
        /// </summary>
        static void InstallPackage(string zip, string dir)
        {
            // Unpack into a staging folder first, after checking there is room for it.
            string stage = Path.Combine(dir, ".stage");
            // A leftover stage from an interrupted run is cleared first.
            TryDeleteDir(stage);

            using (var za = System.IO.Compression.ZipFile.OpenRead(zip))
            {
                // Needs the uncompressed size of all entries plus 64 MB headroom.
                long need = za.Entries.Sum(e => e.Length) + 64L * 1024 * 1024;
                long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace;
                if (free < need)
                    throw new SetupException("ErrDiskFull", ((need - free) / 1048576 + 1).ToString());
            }

            Directory.CreateDirectory(stage);
            try { Unpack(zip, dir, stage); }
            finally { TryDeleteDir(stage); }
        }

        /// <summary>
        /// Extracts every entry to the stage, then copies them into the install folder, deletes
        /// files only the previous list had, and rewrites the list.
        /// </summary>
        static void Unpack(string zip, string dir, string stage)
        {
            var now = new List<string>();
            using (var za = System.IO.Compression.ZipFile.OpenRead(zip))
            {
                // The trailing separator keeps a sibling such as ".stage2" from passing the prefix
                // test.
                string root = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;
                foreach (var e in za.Entries)
                {
                    // Entries with an empty Name end in a slash and are folders; CreateDirectory
                    // below builds folders as needed.
                    if (string.IsNullOrEmpty(e.Name)) continue;   // a directory entry
                    string dest = Path.GetFullPath(Path.Combine(stage, e.FullName));
                    // Path.GetFullPath resolves "..", so an entry that would escape the stage is
                    // caught here.
                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new SetupException("ErrBadFile");   // a path out of the folder

                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    e.ExtractToFile(dest, true);
                    // Stored with backslashes so the list compares with the old list and combines
                    // with Windows paths.
                    now.Add(e.FullName.Replace('/', '\\'));
                }
            }
            // A package without the executable at its root is rejected before any file in the
            // install folder changes.
            if (!now.Any(n => n.Equals(AppExe, StringComparison.OrdinalIgnoreCase)))
                throw new SetupException("ErrBadFile");

            var before = new List<string>();
            try
            {
                // A missing or unreadable list leaves before empty, so nothing old is deleted.
                before = File.ReadAllLines(Path.Combine(dir, FileList))
                             .Where(l => l.Length > 0).ToList();
            }
            catch { }

            // Copy file by file with retries, then drop the files the previous
            // version listed that this one no longer has.
            foreach (var rel in now)
            {
                string to = Path.Combine(dir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                string from = Path.Combine(stage, rel);
                // Each file is copied with retries because the folder can hold files still locked
                // by processes that just ended.
                Retry(() => File.Copy(from, to, true));
            }
            // Paths containing ".." are never deleted, keeping deletions inside the install
            // folder.
            foreach (var rel in before.Except(now, StringComparer.OrdinalIgnoreCase))
                if (!rel.Contains("..")) TryDelete(Path.Combine(dir, rel));

            // The list is written only after every copy succeeded, so it names what is now on
            // disk.
            File.WriteAllLines(Path.Combine(dir, FileList), now);
            TryDeleteDir(stage);
        }

        static void WriteUninstallEntry(string dir, string exe, Version version)
        {
            // Size stays 0 when enumerating the folder fails.
            long sizeKb = 0;
            try
            {
                // Size of the whole folder, in KB.
                sizeKb = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                                  .Sum(f => new FileInfo(f).Length) / 1024;
            }
            catch { }

            using var k = Hklm.CreateSubKey(UninstallKey);
            string setup = Path.Combine(dir, SetupExe);
            k.SetValue("DisplayName", "Dordabex");
            // Three-part version, the same form Detect reads back through Version.TryParse.
            k.SetValue("DisplayVersion", version.ToString(3));
            k.SetValue("Publisher", "Dordabex");
            k.SetValue("DisplayIcon", exe + ",0");
            k.SetValue("InstallLocation", dir);
            // The quoted path and the /uninstall switch are what Windows runs from Add/Remove
            // Programs.
            k.SetValue("UninstallString", "\"" + setup + "\" /uninstall");
            k.SetValue("QuietUninstallString", "\"" + setup + "\" /uninstall /quiet");
            k.SetValue("URLInfoAbout", Site);
            k.SetValue("HelpLink", Site + "/en/contact");
            k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            // The size is clamped to the largest int so it fits the DWORD value.
            k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb), RegistryValueKind.DWord);
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        // Starts the app: through the scheduled task when one is set, otherwise
        // directly, but never as SYSTEM.
        public static void Launch(string dir, bool minimized = false)
        {
            // When a task is set, the app starts only through that task and the minimized flag is
            // not used.
            if (!string.IsNullOrEmpty(LaunchTask))
            {
                // A time-stamped marker is written before the task is run.
                try
                {
                    var marker = Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData),
                        "Dordabex", "silent-launch.txt");
                    Directory.CreateDirectory(Path.GetDirectoryName(marker));
                    // The marker holds the current Unix time in seconds.
                    File.WriteAllText(marker,
                        DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
                }
                catch { }
                // Quotes are stripped from the task name so it cannot break out of the quoted
                // argument.
                Run("schtasks.exe", "/Run /TN \"" + LaunchTask.Replace("\"", "") + "\"", 20);
                return;
            }
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                // Under the SYSTEM account the app is not started; if the identity check throws,
                // launch goes ahead.
                if (id.IsSystem) return;
            }
            catch { }

            try
            {
                // --minimized and --show-settings are the only arguments ever passed.
                Process.Start(new ProcessStartInfo(Path.Combine(dir, AppExe),
                                                   minimized ? "--minimized" : "--show-settings")
                {
                    UseShellExecute = true,
                    WorkingDirectory = dir
                });
            }
            catch { }
        }

        // ——— uninstall ———

        public static void Uninstall(Installed info, bool keepData, IProgress<Progress> progress)
        {
            // Set first so every following Log line is also copied to the temp folder.
            Uninstalling = true;
            Log("uninstall, keep data: " + keepData);
            progress.Report(new Progress { Stage = "Removing", Fraction = -1 });
            // Removal mode also runs the app's firewall cleanup when its executable still exists.
            StopApp(info, true);
            RemoveGuard();

            // Startup entries: the autostart task, the launcher tasks and the Run value.
            Run("schtasks.exe", "/Delete /TN \"DordabexAutoStart\" /F", 20);
            foreach (var n in LauncherTasks()) Run("schtasks.exe", $"/Delete /TN \"{n}\" /F", 20);
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true);
                // Per-user Run value of the user running setup; a missing value is ignored.
                k?.DeleteValue("Dordabex", false);
            }
            catch { }

            foreach (var code in info.MsiCodes)
                Run("msiexec.exe", $"/x {code} /qn /norestart", 180);

            foreach (var sp in new[] {
                Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.Programs,
                Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.DesktopDirectory })
                TryDelete(Path.Combine(Environment.GetFolderPath(sp), "Dordabex.lnk"));

            // The install folder is deleted after the service and processes are gone, so its files
            // are no longer locked.
            if (info.Dir != null) DeleteDir(info.Dir);
            try { Hklm.DeleteSubKeyTree(UninstallKey, false); } catch { }

            string data = Path.Combine(Environment.GetFolderPath(
                              Environment.SpecialFolder.CommonApplicationData), "Dordabex");
            // The updates folder is removed even when data is kept.
            DeleteDir(Path.Combine(data, "updates"));

            // Keeping data spares the shared, roaming and local data folders.
            if (!keepData)
            {
                DeleteDir(data);
                DeleteDir(Path.Combine(Environment.GetFolderPath(
                              Environment.SpecialFolder.ApplicationData), "Dordabex"));
                DeleteDir(Path.Combine(Environment.GetFolderPath(
                              Environment.SpecialFolder.LocalApplicationData), "Dordabex"));
            }

            // Last, the temp cache of downloads is removed.
            TryDeleteDir(CacheDir);
        }

        // Scheduled tasks whose name starts with "Dordabex Launcher".
        static IEnumerable<string> LauncherTasks()
        {
            // CSV output without headers; the first column of each line is the task name.
            string csv = RunCapture("schtasks.exe", "/Query /FO CSV /NH");
            foreach (var line in csv.Split('\n'))
            {
                string name = line.Split(',').FirstOrDefault()?.Trim().Trim('"') ?? "";
                // The leading backslash of the root task folder is removed so names compare and
                // pass back to schtasks as plain names.
                if (name.StartsWith("\\")) name = name.Substring(1);
                if (name.StartsWith("Dordabex Launcher", StringComparison.OrdinalIgnoreCase))
                    yield return name;
            }
        }

        // Stops the guard service and every process of ours, and on removal lets the
        // app clean up its firewall rules before and after.
        static void StopApp(Installed info, bool removeRules)
        {
            // Clear the restart actions first, or the service would come back.
            Run("sc.exe", $"failure {GuardService} reset= 0 actions= \"\"", 30);
            // Then the stop request; WaitServiceStopped polls because sc stop returns before the
            // service has stopped.
            Run("sc.exe", "stop " + GuardService, 30);
            WaitServiceStopped();

            // The cleanup runs only in removal mode and only when the installed executable is
            // still on disk.
            bool firewall = removeRules && info.Exe != null && File.Exists(info.Exe);
            if (firewall)
                Log("firewall cleanup: exit " + Run(info.Exe, "--uninstall-cleanup", 40));

            // Twice, in case a copy started during the first pass.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (var p in OurProcesses())
                {
                    try
                    {
                        Log($"stopping {p.ProcessName} ({p.Id})");
                        // Kill and a wait of up to 5 s; a failure is logged and the next process
                        // is tried.
                        p.Kill();
                        p.WaitForExit(5000);
                    }
                    catch (Exception ex) { Log("could not stop it: " + ex.Message); }
                }
                // 1.5 s pause after the first pass only, before checking again for new copies.
                Thread.Sleep(pass == 0 ? 1500 : 0);
            }
            // A second cleanup pass once the processes are gone.
            if (firewall)
                Log("firewall cleanup, second pass: exit " + Run(info.Exe, "--uninstall-cleanup", 40));
        }

        /// <summary>
        /// Appends a timestamped line to the shared data folder's log. Any failure is ignored, so
        /// logging never stops a setup step.
        /// </summary>
        public static void Log(string line)
        {
            try
            {
                var file = Path.Combine(Environment.GetFolderPath(
                                          Environment.SpecialFolder.CommonApplicationData), "Dordabex", "setup.log");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Once the log passes 256 KB it is deleted and begins again with this line.
                if (File.Exists(file) && new FileInfo(file).Length > 256 * 1024)
                    File.Delete(file);
                string text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine;
                File.AppendAllText(file, text);
                // Uninstall may delete the log folder, so a copy goes to the temp folder.
                if (Uninstalling)
                {
                    try
                    {
                        File.AppendAllText(
                            Path.Combine(Path.GetTempPath(), "dordabex-uninstall.log"), text);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Lists processes whose names start with the app prefix, excluding this process and the
        /// excluded name prefixes.
        /// </summary>
        static List<Process> OurProcesses()
        {
            var all = new List<Process>();
            int me = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id == me || !p.ProcessName.StartsWith("Dordabex", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Setup and admin processes are left alone.
                    var n = p.ProcessName.ToLowerInvariant();
                    if (n.StartsWith("valrivio") || n.StartsWith("neshtaadmin"))
                        continue;

                    // Only when the executable's version info names Dordabex; a process
                    // whose path cannot be read still counts by its name.
                    var path = p.MainModule?.FileName;
                    var info = path != null ? FileVersionInfo.GetVersionInfo(path) : null;
                    if (info != null
                        && (info.ProductName ?? "").IndexOf("Dordabex", StringComparison.OrdinalIgnoreCase) < 0
                        && (info.FileDescription ?? "").IndexOf("Dordabex", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    all.Add(p);
                }
                catch { }
            }
            return all;
        }

        /// <summary>
        /// True when any matched process other than the service process is running.
        /// </summary>
        public static bool AppRunning() =>
            // The guard service does not count as the app running.
            OurProcesses().Any(p => !p.ProcessName.Equals("DordabexService",
                                                          StringComparison.OrdinalIgnoreCase));

        // Startup entries pointing elsewhere, and old downloads left in the updates folder.
        static void CleanStale(string dir)
        {
            // Only entries that refer to this exact executable path are kept.
            string exe = Path.Combine(dir, AppExe);

            // Launcher and autostart tasks that run another executable are deleted.
            foreach (var t in LauncherTasks().Concat(new[] { "DordabexAutoStart" }))
            {
                var xml = RunCapture("schtasks.exe", $"/Query /TN \"{t}\" /XML");
                // Empty output means the task does not exist or schtasks failed, and the task is
                // left alone.
                if (xml.Length == 0) continue;
                // The command must appear exactly inside the task XML, compared without case; any
                // other executable means the task is deleted.
                if (xml.IndexOf("<Command>" + exe + "</Command>",
                                StringComparison.OrdinalIgnoreCase) < 0)
                    Run("schtasks.exe", $"/Delete /TN \"{t}\" /F", 20);
            }

            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true);
                string cur = k?.GetValue("Dordabex") as string;
                // A Run value that does not contain the current executable path is deleted; a
                // missing value is left alone.
                if (cur != null && cur.IndexOf(exe, StringComparison.OrdinalIgnoreCase) < 0)
                    k.DeleteValue("Dordabex", false);
            }
            catch { }

            // Downloaded executables in the updates folder.
            try
            {
                var cache = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData), "Dordabex", "updates");
                if (Directory.Exists(cache))
                    foreach (var f in Directory.GetFiles(cache, "Dordabex-*.exe"))
                        try { File.Delete(f); } catch { }
            }
            catch { }
        }

        // sc stop only asks. Waits up to 45 s for the service to be gone or to
        // report STOPPED.
        static void WaitServiceStopped()
        {
            // 90 polls of 500 ms make the 45 s limit.
            for (int i = 0; i < 90; i++)
            {
                var q = RunCapture("sc.exe", $"query {GuardService}");
                // Output without SERVICE_NAME means the service does not exist, or the query
                // failed, and both end the wait.
                if (!q.Contains("SERVICE_NAME") || q.Contains("STOPPED"))
                    return;
                Thread.Sleep(500);
            }
            Log("the guard service did not stop in time");
        }

        /// <summary>
        /// Creates the service or repoints the existing one at the current folder, then restores
        /// restart actions and starts it.
        /// </summary>
        static void RegisterGuard(string dir)
        {
            string service = Path.Combine(dir, "DordabexService.exe");
            string bin = File.Exists(service)
                ? "\"" + service + "\""
                // Without the service executable the app itself runs as the service.
                : "\"" + Path.Combine(dir, AppExe) + "\" --service";

            if (RunCapture("sc.exe", $"query {GuardService}").Contains("SERVICE_NAME"))
                Run("sc.exe", $"config {GuardService} binPath= \"{bin.Replace("\"", "\\\"")}\" start= auto", 30);
            else
                Run("sc.exe", $"create {GuardService} binPath= \"{bin.Replace("\"", "\\\"")}\" start= auto DisplayName= \"Dordabex Guard\"", 30);
            Run("sc.exe", $"description {GuardService} \"Keeps Dordabex's protection working when its window is closed or stopped.\"", 30);
            // Restart actions are set after create or config, because StopApp cleared them before
            // the update.
            Run("sc.exe", $"failure {GuardService} {GuardFailureActions}", 30);
            Run("sc.exe", $"start {GuardService}", 30);
        }

        /// <summary>
        /// Used after an update to bring an existing service back; nothing is created when it is
        /// missing.
        /// </summary>
        public static void StartGuardIfInstalled()
        {
            if (!RunCapture("sc.exe", $"query {GuardService}").Contains("SERVICE_NAME"))
                return;
            // The restart actions may have been cleared; they are set again.
            Run("sc.exe", $"failure {GuardService} {GuardFailureActions}", 30);
            Run("sc.exe", $"start {GuardService}", 30);
        }

        /// <summary>
        /// Stops the service, waits and deletes it; a service that does not exist makes each sc
        /// call fail harmlessly.
        /// </summary>
        static void RemoveGuard()
        {
            Run("sc.exe", $"stop {GuardService}", 30);
            WaitServiceStopped();
            Run("sc.exe", $"delete {GuardService}", 30);
        }

        /// <summary>
        /// Stops everything, including the firewall cleanup, before a download.
        /// </summary>
        public static void StopForDownload(Installed info) => StopApp(info, true);

        static void Shortcut(string lnk, string target)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(lnk));
                // The shortcut is built through the WScript.Shell COM object; any failure leaves
                // it unwritten without an error.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic s = shell.CreateShortcut(lnk);
                s.TargetPath = target;
                s.WorkingDirectory = Path.GetDirectoryName(target);
                s.IconLocation = target + ",0";
                s.Description = "Dordabex";
                s.Save();
                // Both COM objects are released at once rather than waiting for finalisation.
                Marshal.FinalReleaseComObject(s);
                Marshal.FinalReleaseComObject(shell);
            }
            catch { }
        }

        /// <summary>
        /// Returns the exit code, or -1 when the process could not start, returned nothing, or did
        /// not finish in time.
        /// </summary>
        static int Run(string file, string args, int timeoutSeconds)
        {
            try
            {
                using var p = Process.Start(new ProcessStartInfo(file, args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                if (p == null) return -1;
                if (!p.WaitForExit(timeoutSeconds * 1000))
                {
                    // A hung process must not be left running under the next steps.
                    try { p.Kill(); } catch { }
                    return -1;
                }
                return p.ExitCode;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Returns standard output, or an empty string on any failure, which callers read as "not
        /// found".
        /// </summary>
        static string RunCapture(string file, string args)
        {
            try
            {
                using var p = Process.Start(new ProcessStartInfo(file, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true
                });
                // Output is read to the end before waiting, so a full pipe buffer cannot block the
                // child.
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit(20000);
                return o;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Up to 21 attempts 500 ms apart, about 10 s. Only IO and access errors are retried, and
        /// the last failure propagates.
        /// </summary>
        static void Retry(Action a)
        {
            for (int i = 0; i <= 20; i++)
            {
                try { a(); return; }
                catch (IOException) when (i < 20) { Thread.Sleep(500); }
                catch (UnauthorizedAccessException) when (i < 20) { Thread.Sleep(500); }
            }
        }

        /// <summary>
        /// Up to 10 attempts 400 ms apart; a folder that still cannot be deleted is left without an
        /// error.
        /// </summary>
        static void DeleteDir(string dir)
        {
            for (int i = 0; i < 10 && Directory.Exists(dir); i++)
                try { Directory.Delete(dir, true); } catch { Thread.Sleep(400); }
        }
        /// <summary>
        /// Single attempt; errors are ignored.
        /// </summary>
        static void TryDeleteDir(string dir) { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { } }
        static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

        /// <summary>
        /// A 260-character buffer; a longer value makes the call fail, and the property then reads
        /// as empty.
        /// </summary>
        static string MsiInfo(string code, string prop)
        {
            int len = 260;
            var sb = new StringBuilder(len);
            return MsiGetProductInfo(code, prop, sb, ref len) == 0 ? sb.ToString() : "";
        }
    }
}
