/*
 * Reads a GitHub releases API URL, builds a map from each non-prerelease version to the first
 * asset whose name matches a wildcard pattern, downloads a chosen asset into a per-version folder
 * under the app data folder, and unzips it into a fixed app folder. Calls have to follow an order:
 * CheckForUpdates fills the version cache, DownloadAsync looks its version up in that cache and
 * sets DownloadInfo, and InstallAsync extracts the file that DownloadInfo names. CurrentVersion
 * and IsInstalled come from the first exe in the app folder, and they are refreshed in the
 * constructor and after each install.
 */
using TorviLor.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;

namespace TorviLor.Internal
{
    internal class GithubDownLoader
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(GithubDownLoader));

        private readonly HttpClient _httpClient;

        /// <summary>
        /// Replaced on each call to GetDownLoadInfo; DownloadAsync can only download versions that
        /// are keys of this map.
        /// </summary>
        private IReadOnlyDictionary<Version, GithubDownLoadItem> _cachedPackageVersionUrlMap;

        public GithubDownLoadItem DownloadInfo { get; private set; }
        private readonly string _assetNamePattern;
        private readonly string _githubApiUrl;
        /// <summary>
        /// Set to 0.0.0 when the app folder holds no exe, so that any released version compares as
        /// newer.
        /// </summary>
        public Version CurrentVersion;
        /// <summary>
        /// Checked when DownloadAsync starts and cleared in its finally block, so a second call
        /// made during a download returns false at once.
        /// </summary>
        public bool isDownloading;

        private readonly string _installFolderName = "";

        public bool IsInstalled { get; set; }

        public GithubDownLoader(string apiUrl , string assetNamePattern , string folder)
        {
            _assetNamePattern = assetNamePattern;
            _githubApiUrl = apiUrl;
            _installFolderName = folder;
            _httpClient = HttpClientEx.GetSingleton();
            // Reading the installed state here creates the app folder if it is missing, because
            // GetPathOfExe goes through GetExtractDestFolder.
            CheckExeFile();
        }


        public async Task<CheckForUpdatesResult> CheckForUpdates(CancellationToken cancellationToken = default(CancellationToken))
        {

            // When the request fails the map is empty; Max over an empty array of Version returns
            // null, and the null check below handles that.
            var packageVersions = (await GetDownLoadInfo(cancellationToken)).Keys.ToArray();

            var maxVersion = packageVersions.Max();
            // Version compares component by component and ranks a missing component lowest. For
            // example, an installed 1.2.0 is less than a released 1.3, so an update is reported;
            // 1.3 itself counts as less than 1.3.0.
            var updateAvailable = maxVersion != null && 
                CurrentVersion < maxVersion;
            return new CheckForUpdatesResult(packageVersions, maxVersion, updateAvailable);
        }

        public async Task<bool> DownloadAsync(Version version, IProgress<double> progress = null,
                CancellationToken cancellationToken = default(CancellationToken))
        {
            if (isDownloading) {
                Logger.Error("Downloading.");
                return false;
            }

            isDownloading = true;

            try
            {
                // The version must be a key from the last CheckForUpdates; otherwise the lookup
                // throws to the caller, and the finally block still clears the flag. InstallAsync
                // later reads the DownloadInfo set here.
                DownloadInfo = _cachedPackageVersionUrlMap[version];
                var destPath = GetSourceFilePath();

                // File.Create truncates any earlier download of the same version.
                using (var output = File.Create(destPath))
                {
                    //ダウンロード
                    await _httpClient.GetStreamAndCopyToAsync(DownloadInfo.DownLoadUrl, output, progress, cancellationToken);
                    // Errors during the copy are not caught here; they reach the caller.
                    return true;
                }
            }
            finally
            {
                isDownloading = false;
            }
        }

        public async Task<bool> InstallAsync(IProgress<double> progress = null,
                CancellationToken cancellationToken = default(CancellationToken))
        {
            // ExtractContent refreshes the installed state only when it succeeds; the call below
            // refreshes it on the failure paths too.
            var flag = await ExtractContent(progress, cancellationToken);
            CheckExeFile();
            return flag;
        }

        private async Task<IReadOnlyDictionary<Version, GithubDownLoadItem>> GetDownLoadInfo(CancellationToken cancellationToken)
        {
            var map = new Dictionary<Version, GithubDownLoadItem>();
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, _githubApiUrl))
                {
                    using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken))
                    {
                        // A 304 answer returns the previous cache unchanged.
                        if (response.StatusCode == HttpStatusCode.NotModified)
                            return _cachedPackageVersionUrlMap;
                        response.EnsureSuccessStatusCode();

                        var content = await response.Content.ReadAsStringAsync();
                        // Each release becomes a dictionary whose nested values, such as the
                        // assets array, stay as JSON.NET tokens, which is why assets is cast to
                        // JArray.
                        var json = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(content);
                        foreach (var o in json) {
                            var name = o["name"] as string;
                            var items = o["assets"] as JArray;
                            // Prereleases are never offered; the cast requires the prerelease
                            // field to be a JSON boolean.
                            if ((bool)o["prerelease"] == false) {

                                // An empty release name falls back to the tag name as the source
                                // of the version.
                                if (string.IsNullOrWhiteSpace(name)) {
                                    name = o["tag_name"] as string;
                                }

                                //match version
                                var regVersion = Regex.Match(name, @"(\d+\.\d+(?:\.\d+)?(?:\.\d+)?)");
                                if (!regVersion.Success) {
                                    continue;
                                }
                                // The first dotted number in the name is used, for example "v1.4.2
                                // stable" gives "1.4.2"; a name with no dotted number, such as
                                // "Build 7", was skipped above.
                                var versionValue = regVersion.Groups[1].Value;

                                // A release with no assets array ends the whole parse: the method
                                // returns null, and the cache assignment below is skipped.
                                if (items == null) {
                                    return null;
                                }

                                foreach (var item in items) {
                                    var fileName = item["name"].ToString();
                                    var url = item["browser_download_url"].ToString();
                                    // Only the first matching asset of each release is kept. A
                                    // later release with an equal version overwrites the entry,
                                    // but "1.2" and "1.2.0" are different keys.
                                    if (WildcardPattern.IsMatch(fileName, _assetNamePattern)) {
                                        var version = new Version(versionValue);
                                        map[version] = new GithubDownLoadItem() {DownLoadUrl = url, FileName = fileName, Version = version};
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                // Network, status and parse errors are only logged, and whatever the map held at
                // that point becomes the new cache.
                Logger.Error("GetDownLoadInfo() " + ex.Message);
            }

            _cachedPackageVersionUrlMap = map;
            return map;
        }

        private async Task<bool> ExtractContent(IProgress<double> progress = null,
                CancellationToken cancellationToken = default(CancellationToken))
        {
            // The downloaded file may still be held open, so this waits for read access before
            // extracting.
            var sourceFilePath = await GetSourceFilePathWithAccess();
            if (sourceFilePath == null) {
                Logger.Warn("ExtractContent() Cannot get a source file");
                return false;
            }

            if (!File.Exists(sourceFilePath))
            {
                Logger.Warn("ExtractContent() File not exist " + sourceFilePath);
                return false;
            }

            var destFolder = GetExtractDestFolder();
            if (destFolder == null) {
                Logger.Warn("ExtractContent() destFolder null ");
                return false;
            }

            if (!Directory.Exists(destFolder))
            {
                Logger.Warn("ExtractContent() destFolder not exist " + destFolder);
                return false;
            }

            var extractor = new ZipPackageExtractor();
            // Extraction writes straight into the app folder and overwrites existing files that
            // have the same names.
            await extractor.ExtractPackageAsync(sourceFilePath, destFolder, progress, cancellationToken);

            CheckExeFile();
            return true;
        }

        protected async Task<string> GetSourceFilePathWithAccess()
        {
            var filePath = GetSourceFilePath();
            int tryCount = 0;
            // Polls every 100 ms: after the first failed check it retries until tryCount reaches
            // 11, so it gives up with null after about 1.1 seconds of waiting.
            while (!FileEx.CheckReadAccess(filePath)) {
                await Task.Delay(100);
                tryCount++;
                if (tryCount > 10)
                    return null;
            }

            return filePath;
        }


        private string GetSourceFilePath()
        {
            if (DownloadInfo == null) {
                Logger.Warn("GetSourceFilePath() DownloadInfo null");
                return null;
            }

            // The download path is the app data folder, then the install folder name, then the
            // version text, then the asset file name. For example, version 1.4.2 lands in
            // "<folder>\1.4.2\<asset>".
            var versionFolder = Path.Combine(Constants.BhapticsAppDataFolder, _installFolderName + "\\" + DownloadInfo.Version);
            if (!Directory.Exists(versionFolder)) {
                Directory.CreateDirectory(versionFolder);
            }
            return Path.Combine(versionFolder, DownloadInfo.FileName);
        }

        public string GetExtractDestFolder()
        {
            // The folder is created on demand, so this never returns null.
            var appFolder = Path.Combine(Constants.BhapticsAppDataFolder, _installFolderName + "\\app");
            if (!Directory.Exists(appFolder))
            {
                Directory.CreateDirectory(appFolder);
            }
            return appFolder;
        }

        private void CheckExeFile() {
            IsInstalled = IsExeExists();
            CurrentVersion = GetVersionFromFile();
        }

        /// <summary>
        /// Returns null only when the exe is gone between the existence check and the path lookup.
        /// </summary>
        private Version GetVersionFromFile()
        {
            if (!IsExeExists())
            {
                return new Version(0,0,0);
            }
            var exeFile = GetPathOfExe();

            if (exeFile == null)
                return null;
            try
            {
                // A managed exe gives its assembly version; the catch handles files that carry no
                // .NET metadata.
                return AssemblyName.GetAssemblyName(exeFile).Version;
            }
            catch (BadImageFormatException)
            {
                // A native exe (such as the .NET app host): take its file version instead.
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exeFile);
                return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            }
        }

        private bool IsExeExists()
        {
            var exeFile = GetPathOfExe();

            if (exeFile == null)
                return false;
            return File.Exists(exeFile);
        }

        public string GetAppFolder()
        {
            return GetExtractDestFolder();
        }

        public string GetPathOfExe()
        {
            // Only the top level of the app folder is searched, and the file system sets the
            // order, so if there are several exes the one chosen is not fixed.
            var files = Directory.GetFiles(GetAppFolder(), "*.exe");
            if (files.Length == 0) {
                return null;
            }
            else {
                return files[0];
            }
        }
    }
}
