/*
 * Runs UpdateService and the content portal's downloader against a ReleaseServer on loopback. The
 * server lists GitHub-style releases as JSON and serves an in-memory zip for any other path. Each
 * test points the setting's URL at the server and restores it in a finally. Download tests then
 * delete the folders they produced.
 */
namespace TorviLor.Tests
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Text;
    using System.Threading.Tasks;

    using TorviLor.Internal;
    using TorviLor.Properties;
    using TorviLor.Utils;
    using TorviLor.ViewModel;

    using Xunit;

    /// <summary>
    /// App update and content portal against releases and zips served from 127.0.0.1.
    /// </summary>
    [Collection("App")]
    public class UpdateTests
    {
        /// <summary>
        /// An update is needed only for a release that is not a prerelease, carries an asset named
        /// for the app, and has a version that differs from the one marked same.
        /// </summary>
        [Theory]
        [InlineData("v1.6.4", false, "torviLor-1.6.4.zip", true)]
        [InlineData("v1.6.3.7", false, "torviLor-1.6.3.7.zip", false)] // same version
        [InlineData("v2.0", true, "torviLor-2.0.zip", false)] // prerelease
        [InlineData("v2.0", false, "notes-2.0.zip", false)] // no asset of the app
        public async Task IsUpdateNeededOnlyForNewerRelease(string name, bool prerelease, string asset, bool expected)
        {
            // An empty zip suffices because only IsUpdateNeeded runs.
            using (var server = new ReleaseServer(name, prerelease, asset, Zip()))
            {
                var url = Settings.Default.UpdateApiUrl;
                Settings.Default.UpdateApiUrl = server.ReleasesUrl;
                try
                {
                    Assert.Equal(expected, await new UpdateService().IsUpdateNeeded());
                }
                finally
                {
                    Settings.Default.UpdateApiUrl = url;
                }
            }
        }

        [Fact]
        public async Task AReleaseNamedWithoutADottedVersionDoesNotHideTheNextOne()
        {
            // The nightly release is listed first; the check must pass over it and settle on
            // 1.6.4.
            using (var server = new ReleaseServer(Zip(), ("nightly", false, "torviLor-nightly.zip"),
                       ("v1.6.4", false, "torviLor-1.6.4.zip")))
            {
                var url = Settings.Default.UpdateApiUrl;
                Settings.Default.UpdateApiUrl = server.ReleasesUrl;
                try
                {
                    var service = new UpdateService();
                    Assert.True(await service.IsUpdateNeeded());
                    Assert.Equal(new Version(1, 6, 4), service.NewVersion.ActualVersion);
                }
                finally
                {
                    Settings.Default.UpdateApiUrl = url;
                }
            }
        }

        [Fact]
        public async Task DownloadUpdateUnzipsTheReleaseForTheUpdater()
        {
            // Start hands the updater <app data>\TorviLor\player\app. The exe is a native host,
            // not a managed assembly.
            var appFolder = Path.Combine(Constants.BhapticsAppDataFolder, "player\\app");
            using (var server = new ReleaseServer("v1.6.4", false, "torviLor-1.6.4.zip",
                       Zip(("TorviLor.exe", "MZ native"), ("web-ui/index.html", "new"))))
            {
                var url = Settings.Default.UpdateApiUrl;
                Settings.Default.UpdateApiUrl = server.ReleasesUrl;
                try
                {
                    var service = new UpdateService();
                    Assert.True(await service.IsUpdateNeeded());
                    // The progress callback is ignored.
                    Assert.True(await service.DownloadUpdate(service.NewVersion, (value, max) => { }));
                    Assert.Equal("MZ native", File.ReadAllText(Path.Combine(appFolder, "TorviLor.exe")));
                    Assert.Equal("new", File.ReadAllText(Path.Combine(appFolder, "web-ui", "index.html")));
                    new UpdateService(); // still builds with the native exe in place
                }
                finally
                {
                    Settings.Default.UpdateApiUrl = url;
                    // Directory.Delete throws on a missing folder, so these also fail the test if
                    // the download did not create both.
                    Directory.Delete(appFolder, true);
                    Directory.Delete(Path.Combine(Constants.BhapticsAppDataFolder, "player\\1.6.4"), true);
                }
            }
        }

        [Fact]
        public async Task ContentPortalInstallsTheLatestReleaseOnce()
        {
            // Install names the WPF install window, which can't be loaded on Linux: the test takes
            // the view model's own downloader through the steps Install takes.
            var appFolder = Path.Combine(Constants.BhapticsAppDataFolder, "content-portal\\app");
            // The test assembly's own bytes serve as the portal exe, giving a real managed version
            // to read.
            var exe = File.ReadAllBytes(typeof(UpdateTests).Assembly.Location); // managed, 1.0.0.0
            using (var server = new ReleaseServer("v1.0.0", false, "BhapticsToolBox-1.0.0.zip",
                       Zip(("BhapticsToolBox.exe", exe))))
            {
                var url = Settings.Default.PortalUrl;
                Settings.Default.PortalUrl = server.ReleasesUrl;
                try
                {
                    // Reads the private downloader by its field name as written, from a fresh view
                    // model.
                    var downLoader = (GithubDownLoader) typeof(ContentPortalViewModel)
                        .GetField("_gihubDownLoader", BindingFlags.NonPublic | BindingFlags.Instance)
                        .GetValue(new ContentPortalViewModel());
                    var check = await downLoader.CheckForUpdates();
                    Assert.True(check.CanUpdate);
                    Assert.True(await downLoader.DownloadAsync(check.LastVersion));
                    Assert.True(await downLoader.InstallAsync());
                    Assert.Equal(exe, File.ReadAllBytes(Path.Combine(appFolder, "BhapticsToolBox.exe")));
                    // A new view model must find the installed exe.
                    Assert.True(new ContentPortalViewModel().IsInstalled);
                    Assert.False((await downLoader.CheckForUpdates()).CanUpdate); // 1.0.0.0 is installed
                }
                finally
                {
                    Settings.Default.PortalUrl = url;
                    Directory.Delete(appFolder, true);
                    Directory.Delete(Path.Combine(Constants.BhapticsAppDataFolder, "content-portal\\1.0.0"), true);
                }
            }
        }

        /// <summary>
        /// Each entry's content is either raw bytes or a string written as UTF-8.
        /// </summary>
        private static byte[] Zip(params (string Name, object Content)[] entries)
        {
            using (var memory = new MemoryStream())
            {
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
                {
                    foreach (var (entryName, content) in entries)
                    {
                        using (var stream = archive.CreateEntry(entryName).Open())
                        {
                            var bytes = content as byte[] ?? Encoding.UTF8.GetBytes((string) content);
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }

                // The archive is disposed first so its central directory is written.
                // MemoryStream.ToArray still works after the archive closes the stream.
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Serves a list of releases at /releases and the zip at any other path.
        /// </summary>
        private sealed class ReleaseServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly byte[] _releases;
            private readonly byte[] _zip;

            /// <summary>
            /// Lists a single release.
            /// </summary>
            public ReleaseServer(string name, bool prerelease, string asset, byte[] zip)
                : this(zip, (name, prerelease, asset))
            {
            }

            /// <summary>
            /// Lists the releases in the order given, each with one asset.
            /// </summary>
            public ReleaseServer(byte[] zip, params (string Name, bool Prerelease, string Asset)[] releases)
            {
                // The probe only finds a free port; it is stopped before the HttpListener takes
                // it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var root = $"http://127.0.0.1:{((IPEndPoint) probe.LocalEndpoint).Port}/";
                probe.Stop();
                ReleasesUrl = root + "releases";
                // The JSON is built by string formatting without escaping, so names and assets
                // must not contain quotes. Name fills both name and tag_name. Each download URL
                // points back at this server's root plus the asset name.
                _releases = Encoding.UTF8.GetBytes("[" + string.Join(",", Array.ConvertAll(releases, release =>
                    $"{{\"name\":\"{release.Name}\",\"tag_name\":\"{release.Name}\",\"prerelease\":{release.Prerelease.ToString().ToLower()}," +
                    $"\"assets\":[{{\"name\":\"{release.Asset}\",\"browser_download_url\":\"{root}{release.Asset}\"}}]}}")) + "]");
                _zip = zip;
                _listener.Prefixes.Add(root);
                _listener.Start();
                // Serve runs on the thread pool and is not awaited.
                Task.Run(Serve);
            }

            public string ReleasesUrl { get; }

            private async Task Serve()
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        // Once Dispose closes the listener this throws, which ends the loop.
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    // Every path but /releases receives the zip, whatever asset name was asked
                    // for.
                    var body = context.Request.Url.AbsolutePath == "/releases" ? _releases : _zip;
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                _listener.Close();
            }
        }
    }
}
