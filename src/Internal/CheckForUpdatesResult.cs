using System;

namespace TorviLor.Internal
{
    /// <summary>
    /// The versions found, the newest one (null when none was found) and whether it is newer than
    /// the installed one.
    /// </summary>
    internal class CheckForUpdatesResult
    {
        public Version[] Versions { get; }
        public Version LastVersion { get; }
        public bool CanUpdate { get; }

        public CheckForUpdatesResult(Version[] versions, Version lastVersion, bool canUpdate)
        {
            Versions = versions;
            LastVersion = lastVersion;
            CanUpdate = canUpdate;
        }
    }
}
