/*
 * Unpacks every entry of a zip archive into a destination folder. Any entry whose resolved path
 * would land outside that folder throws. Directories are created as needed, file data is copied in
 * 80 KB buffers, and progress is reported as the fraction of all uncompressed bytes copied so far.
 * The archive is processed in one pass, in entry order.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorviLor.Internal
{
    public class ZipPackageExtractor
    {
        public async Task ExtractPackageAsync(string sourceFilePath, string destDirPath, 
            IProgress<double> progress = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var archive = ZipFile.OpenRead(sourceFilePath))
            {

                // Uncompressed size of all entries together; when it is zero, no progress is
                // reported.
                long totalBytes = archive.Entries.Sum(e => e.Length);
                long totalBytesCopied = 0L;

                var destRoot = Path.GetFullPath(destDirPath);
                // A trailing separator makes the prefix test exact: without it, a root of "C:\app"
                // would also accept "C:\app2\x.dll".
                if (!destRoot.EndsWith(Path.DirectorySeparatorChar.ToString())
                    && !destRoot.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                {
                    destRoot += Path.DirectorySeparatorChar;
                }

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // GetFullPath resolves ".." segments, so an entry such as "../x.dll" resolves
                    // outside the root and throws. Files written before that entry stay on disk.
                    string destModPath = Path.GetFullPath(Path.Combine(destDirPath, entry.FullName));
                    if (!destModPath.StartsWith(destRoot, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Archive entry is outside the destination directory: " + entry.FullName);
                    var destModDir = Path.GetDirectoryName(destModPath);
                    if (!string.IsNullOrWhiteSpace(destModDir))
                        Directory.CreateDirectory(destModDir);

                    // A name that ends in a separator is a directory entry; only its folder is
                    // created.
                    if (entry.FullName.Last() != Path.DirectorySeparatorChar
                        && entry.FullName.Last() != Path.AltDirectorySeparatorChar)
                    {
                        using (var source = entry.Open())
                        using (var dest = File.Create(destModPath))
                        {
                            var buffer = new byte[81920];
                            int bytesCopied;
                            do
                            {
                                // The loop repeats until the copy reports 0 bytes, which marks the
                                // end of this entry.
                                bytesCopied = await source.CopyBufferedToAsync(dest, buffer, cancellationToken);
                                totalBytesCopied += bytesCopied;

                                if (progress != null && totalBytes > 0)
                                {
                                    // The fraction covers the whole archive, not one entry: for
                                    // example, with 200 bytes in total and 50 copied, it reports
                                    // 0.25.
                                    progress.Report(1.0 * totalBytesCopied / totalBytes);
                                }

                            } while (bytesCopied > 0);
                        }
                    }

                }
            }
        }
    }
}
