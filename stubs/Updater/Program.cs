// Replacement for the external Updater.exe that TorviLor's UpdateService.Start launches (that
// updater is not part of the source). It takes the four arguments Start passes:
//   1. the program to replace (<program folder>\TorviLor.exe);
//   2. the folder holding the new, unzipped files (%LOCALAPPDATA%\TorviLor\player\app);
//   3. "True" or "False": whether to restart the program afterwards;
//   4. the Base64 of the arguments to restart it with (UTF-8; may be empty).
// It waits until no running process is that program, copies every file of the folder (keeping
// subfolders) over the program's folder, then restarts the program if asked.
namespace Updater
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;

    internal static class Program
    {
        private static int Main(string[] args)
        {
            var programPath = Path.GetFullPath(args[0]);
            var sourceFolder = Path.GetFullPath(args[1]);
            var restart = bool.Parse(args[2]);
            var restartArguments = Encoding.UTF8.GetString(Convert.FromBase64String(args[3]));

            WaitForExit(programPath);

            var programFolder = Path.GetDirectoryName(programPath);
            foreach (var sourceFile in Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories))
            {
                var destFile = Path.Combine(programFolder, Path.GetRelativePath(sourceFolder, sourceFile));
                Directory.CreateDirectory(Path.GetDirectoryName(destFile));
                File.Copy(sourceFile, destFile, true);
            }

            if (restart)
            {
                using (Process.Start(new ProcessStartInfo(programPath, restartArguments)
                       {
                           WorkingDirectory = programFolder,
                           UseShellExecute = false
                       }))
                {
                }
            }

            return 0;
        }

        private static void WaitForExit(string programPath)
        {
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    if (IsRunning(process, programPath))
                    {
                        process.WaitForExit();
                    }
                }
            }
        }

        private static bool IsRunning(Process process, string programPath)
        {
            try
            {
                return string.Equals(process.MainModule?.FileName, programPath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Exited meanwhile, or a process this user may not inspect: not the program.
                return false;
            }
        }
    }
}
