/*
 * Tests the Velopack-based update service against a local feed. Each Feed builds a signed
 * one-package release folder, serves it with Python's http.server on a free loopback port and sets
 * environment variables with the feed URL and the Ed25519 public key. The service checks the feed
 * and is compared with the installed version 1.0.0. A download must pass the signature check, or
 * it is refused and deleted. A last test drives UpdateViewModel and cancels ApplyingUpdate to
 * cover the case where unsaved work cannot be saved.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;
using ZentaVia.Core.Services;
using ZentaVia.Desktop.Services;
using ZentaVia.ViewModels;

namespace ZentaVia.Tests;

/// <summary>The update service against a local feed (a static file server over a folder), as an install of version 1.0.0.</summary>
public class UpdatesTests
{
    /// <summary>
    /// This is the shared folder where Velopack puts downloads. Feed empties it each time, so files
    /// left by one test do not affect the next.
    /// </summary>
    private static readonly string Packages = TestApp.UpdatePackages;

    /// <summary>
    /// Plain [Fact] tests do not build the Avalonia app, so Velopack is started here as well.
    /// StartVelopack returns at once if it has already run.
    /// </summary>
    static UpdatesTests() => TestApp.StartVelopack();

    [Fact]
    public async Task Newer_package_is_offered_downloaded_and_its_signature_checked()
    {
        using var feed = new Feed("2.0.0");
        var service = new VelopackUpdateService();
        var progress = new List<int>();
        service.DownloadProgressChanged += (_, p) => progress.Add(p);

        var update = await service.CheckForUpdateAsync();
        // The offered size must equal the bytes written by Feed, and the download URL ends in the
        // feed-relative package name.
        Assert.Equal((UpdateState.Available, "2.0.0", feed.Package.Length), (service.State, update!.Version, (int)update.FileSizeBytes!));
        Assert.EndsWith("/ZentaViaApp-2.0.0-linux-full.nupkg", update.DownloadUrl);

        await service.DownloadUpdateAsync();
        Assert.Equal(UpdateState.Downloaded, service.State);
        // The last progress report is 100, and the downloaded file matches the served package byte
        // for byte.
        Assert.Equal(100, progress.Last());
        Assert.Equal(feed.Package, File.ReadAllBytes(Path.Combine(Packages, "ZentaViaApp-2.0.0-linux-full.nupkg")));
    }

    [Theory]
    [InlineData("tampered")]
    [InlineData("absolute")]
    public async Task Unverified_package_is_refused_and_deleted(string how)
    {
        // In "tampered" a zero byte is added after signing. The SHA hashes and size in the release
        // file still match the served bytes, but the signature does not. In "absolute" the asset
        // names its file by a full URL instead of a bare name. Both cases must throw, end in Error
        // with the fixed message and leave no 2.1.0 file behind.
        using var feed = new Feed("2.1.0", tamper: how == "tampered", absolute: how == "absolute");
        var service = new VelopackUpdateService();
        await service.CheckForUpdateAsync();

        await Assert.ThrowsAsync<UpdateSignatureException>(service.DownloadUpdateAsync);
        Assert.Equal(UpdateState.Error, service.State);
        Assert.Equal("This update could not be verified, so it was not installed. Please try again later.", service.LastError);
        Assert.Empty(Directory.GetFiles(Packages, "*2.1.0*"));
    }

    [Fact]
    public async Task No_newer_version_is_up_to_date_and_an_unreachable_feed_is_an_error()
    {
        // A feed at the installed version means no update: null and UpToDate.
        using (new Feed("1.0.0"))
        {
            var service = new VelopackUpdateService();
            Assert.Null(await service.CheckForUpdateAsync());
            Assert.Equal(UpdateState.UpToDate, service.State);
        }

        // The Feed's Dispose has stopped the server, but ZENTAVIA_UPDATE_URL still points at its
        // port. The check fails, and LastError must equal the connectivity message the app
        // resolves itself.
        var offline = new VelopackUpdateService();  // the feed's server has stopped
        Assert.Null(await offline.CheckForUpdateAsync());
        Assert.Equal(UpdateState.Error, offline.State);
        Assert.Equal(await ConnectivityMessage.ResolveAsync(), offline.LastError);
    }

    [AvaloniaFact]
    public async Task Install_downloads_with_progress_and_stops_when_unsaved_work_cannot_be_saved()
    {
        using var feed = new Feed("3.0.0");
        var service = new VelopackUpdateService();
        var vm = new UpdateViewModel(service);
        // Cancelling ApplyingUpdate stands for unsaved work that cannot be saved. The download
        // still finishes (progress 100), but finishing is marked failed and the window stays open.
        service.ApplyingUpdate += (_, e) => e.Cancel = true;
        await vm.CheckForUpdates();
        // Property changes are posted to the UI dispatcher, so queued jobs are run before the view
        // model's state is read.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal((true, "Version 3.0.0 is available."), (vm.IsUpdateAvailable, vm.StatusText));

        await vm.InstallUpdate();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal((true, true, 100), (vm.IsOpen, vm.IsFinishingFailed, vm.Progress));
        Assert.Equal("Your unsaved work could not be saved, so the update was not installed.", vm.ErrorMessage);
        vm.ContinueForNowCommand.Execute(null);
        Assert.False(vm.IsOpen);
    }

    /// <summary>A feed folder with one signed full package, served on 127.0.0.1; the program is pointed at it.</summary>
    private sealed class Feed : IDisposable
    {
        private readonly Process _server;

        public byte[] Package { get; }

        public Feed(string version, bool tamper = false, bool absolute = false)
        {
            var folder = TestApp.NewFolder();
            // Old downloads are deleted first so earlier downloads do not affect later checks,
            // such as the empty *2.1.0* check.
            foreach (var file in Directory.GetFiles(Packages))
                File.Delete(file);
            var name = $"ZentaViaApp-{version}-linux-full.nupkg";
            var zip = new MemoryStream();
            // The package is a zip whose only entry is a small nuspec with the id and version. The
            // archive is disposed before ToArray so the zip is written in full, and leaveOpen
            // keeps the MemoryStream usable.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(archive.CreateEntry("ZentaViaApp.nuspec").Open()))
                    writer.Write($"<package><metadata><id>ZentaViaApp</id><version>{version}</version></metadata></package>");
            Package = zip.ToArray();

            // Each feed makes a new Ed25519 key pair. The signature covers the bytes before any
            // tampering and is stored as Base64 in a .sig file next to the package.
            var keys = new Ed25519KeyPairGenerator();
            keys.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            var pair = keys.GenerateKeyPair();
            var signer = new Ed25519Signer();
            signer.Init(true, pair.Private);
            signer.BlockUpdate(Package, 0, Package.Length);
            File.WriteAllText(Path.Combine(folder, name + ".sig"), Convert.ToBase64String(signer.GenerateSignature()));
            if (tamper)
                Package = [.. Package, 0];
            File.WriteAllBytes(Path.Combine(folder, name), Package);

            var port = FreePort();
            // Hashes and size are computed from Package after any tampering, so only the signature
            // can reveal the change.
            var asset = new
            {
                PackageId = VelopackUpdateService.PackId, Version = version, Type = "Full",
                FileName = absolute ? $"http://127.0.0.1:{port}/{name}" : name,
                SHA1 = Convert.ToHexString(SHA1.HashData(Package)), SHA256 = Convert.ToHexString(SHA256.HashData(Package)), Size = Package.Length
            };
            File.WriteAllText(Path.Combine(folder, "releases.linux.json"), JsonSerializer.Serialize(new { Assets = new[] { asset } }));

            // The -u flag turns off output buffering. ReadLine then blocks until the server prints
            // its first line, so the feed is running before the environment variables point the
            // program at it.
            _server = Process.Start(new ProcessStartInfo("python3", $"-u -m http.server {port} --bind 127.0.0.1 --directory \"{folder}\"")
                { RedirectStandardOutput = true, RedirectStandardError = true })!;
            _server.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("ZENTAVIA_UPDATE_URL", $"http://127.0.0.1:{port}");
            Environment.SetEnvironmentVariable("ZENTAVIA_UPDATE_PUBLIC_KEY",
                Convert.ToBase64String(((Ed25519PublicKeyParameters)pair.Public).GetEncoded()));
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free loopback port, which is read back and released
        /// for the server to use.
        /// </summary>
        private static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Killing and waiting makes sure the server has exited before the next test starts
            // another one.
            _server.Kill();
            _server.WaitForExit();
        }
    }
}
