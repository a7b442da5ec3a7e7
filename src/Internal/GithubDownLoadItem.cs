using System;

namespace TorviLor.Internal
{
    /// <summary>
    /// One release asset: where to download it, its file name and the release version.
    /// </summary>
    internal class GithubDownLoadItem
    {
        public string DownLoadUrl { get; set; }
        public string FileName { get; set; }
        public Version Version { get; set; }
    }
}
