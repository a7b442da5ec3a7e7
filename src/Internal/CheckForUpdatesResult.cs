using System;

namespace TorviLor.Internal
{
    /// <summary>
    /// The newest version found (null when none was found) and whether it is newer than the
    /// installed one.
    /// </summary>
    internal class CheckForUpdatesResult
    {
        public Version LastVersion { get; }
        public bool CanUpdate { get; }

        public CheckForUpdatesResult(Version[] versions, Version lastVersion, bool canUpdate)
        {
            LastVersion = lastVersion;
            CanUpdate = canUpdate;
        }
    }
}
