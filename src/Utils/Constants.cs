/*
 * Holds the per-user local application-data path and the TorviLor folder beneath it.
 */
using System;
using System.IO;

namespace TorviLor.Utils
{
    class Constants
    {
        internal static readonly string AppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        internal static readonly string BhapticsAppDataFolder = Path.Combine(AppDataFolder, "TorviLor");
    }
}
