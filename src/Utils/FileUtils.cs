/*
 * Reads a string dictionary from a binary file laid out as a count followed by that many key and
 * value strings.
 */
namespace TorviLor.Utils
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using log4net;

    internal class FileUtils
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(FileUtils));

        public static Dictionary<string, string> Read(string file)
        {
            Dictionary<string, string> dics = new Dictionary<string, string>();
            // A missing file gives an empty dictionary without logging.
            if (!File.Exists(file))

                return new Dictionary<string, string>();
            try
            {
                using (var fileStream = File.OpenRead(file))
                using (var sr = new BinaryReader(fileStream))
                {
                    // The count is a 32-bit integer, and each string is length-prefixed as
                    // BinaryReader.ReadString expects; a repeated key keeps its last value.
                    int len = sr.ReadInt32();
                    for (int i = 0; i < len; i++)
                    {
                        string key = sr.ReadString();
                        string value = sr.ReadString();
                        dics[key] = value;
                    }
                }
            }
            catch (Exception e)
            {
                // A read failure is logged, and the pairs read before it are still returned.
                Logger.Error("Read(" + file + ") - " + e.Message, e);
            }

            return dics;
        }
    }
}
