using System;
using System.IO;

namespace TorviLor.Internal
{
    internal static class FileEx
    {
        /// <summary>
        /// True if the file exists and can be opened for reading now.
        /// </summary>
        public static bool CheckReadAccess(string path)
        {
            try
            {
                File.Open(path, FileMode.Open, FileAccess.Read).Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
