/*
 * Static helpers for Win32 mouse input, UI-thread dispatch, time, frame copying, hex text,
 * embedded resources, TCP port checks, byte-array comparison and Windows version queries.
 * Embedded-resource names are built from the assembly name and a path whose separators become
 * dots. The only shared state is the cached Windows release id, which GetReleaseId fills on its
 * first successful read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using Bhaptics.Tact;
using TorviLor.Designer;
using log4net;
using Microsoft.Win32;
using Application = System.Windows.Application;

namespace TorviLor.Utils
{
    public static class Utilities
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Utilities));
        
        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint cButtons, uint dwExtraInfo);

        private const int MOUSEEVENTF_LEFTDOWN = 0x02;
        private const int MOUSEEVENTF_LEFTUP = 0x04;

        public static void DoMouseClick()
        {
            var x = (uint) System.Windows.Forms.Cursor.Position.X;
            var y = (uint) System.Windows.Forms.Cursor.Position.Y;
            // One call sends both the press and the release flag, giving a left click at the
            // current cursor position.
            mouse_event(MOUSEEVENTF_LEFTDOWN | MOUSEEVENTF_LEFTUP, x, y, 0, 0);
        }
        
        public static void RunOnUiThread(object caller, Action action)
        {
            try
            {
                // Invoke blocks until the action has run on the UI thread, and nothing runs when
                // there is no current Application. Exceptions are logged rather than rethrown, and
                // caller serves only to name the type in the log.
                Application.Current?.Dispatcher?.Invoke(action);
            }
            catch (Exception e)
            {
                Logger.Error($"RunOnUiThread : {caller.GetType()} {e}", e);
            }
        }

        public static long GetCurrentMillis()
        {
            // Counts milliseconds of local time since year 1, not since the Unix epoch.
            return DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
        }

        public static HapticFeedbackFrame Copy(HapticFeedbackFrame frame)
        {
            // Fresh lists and points are built, so editing the copy leaves the source frame's
            // points untouched.
            HapticFeedbackFrame copy = new HapticFeedbackFrame()
            {
                Position = frame.Position,
                DotPoints = new List<DotPoint>(),
                PathPoints = new List<PathPoint>()
            };
            foreach (var dotPoint in frame.DotPoints)
            {
                copy.DotPoints.Add(new DotPoint(dotPoint.Index, dotPoint.Intensity));
            }
            
            foreach (var pathPoint in frame.PathPoints)
            {
                copy.PathPoints.Add(new PathPoint(pathPoint.X, pathPoint.Y, pathPoint.Intensity));
            }

            return copy;
        }

        public static string ConvertByteArrayToString(byte[] ba)
        {
            string hex = BitConverter.ToString(ba);
            // BitConverter gives "0A-1B", and removing the dashes leaves "0A1B".
            return hex.Replace("-", "");
        }

        private static List<PositionType> deviceTypes = new List<PositionType>
        {
            PositionType.Left,
            PositionType.Right,
            PositionType.Racket,
            PositionType.Vest,
            PositionType.Head,
        };

        public static List<PositionType> GetDeviceTypes()
        {
            // Returns the shared list itself, so a change made by a caller is seen by every later
            // caller.
            return deviceTypes;
        }
        
        public static string GetEmbeddedResource(string resourceName)
        {
            // GetCallingAssembly names the assembly of the method that called this overload, so
            // resources are looked up where the caller lives. The result is null when the resource
            // is missing.
            return GetEmbeddedResource(resourceName, Assembly.GetCallingAssembly());
        }

        public static string GetEmbeddedResource(string resourceName, Assembly assembly)
        {
            resourceName = FormatResourceName(assembly, resourceName);
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    // Resource doesn't exist
                    return null;
                }

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public static byte[] GetEmbeddedResourceAsBytes(string resourceName, Assembly assembly)
        {
            // No name formatting is applied here, so resourceName must already be the full
            // manifest name.
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                return data;
            }
        }

        private static string FormatResourceName(Assembly assembly, string resourceName)
        {
            // Builds the manifest name. For example, "Resources/Mapping/head.json" in assembly
            // TorviLor becomes "TorviLor.Resources.Mapping.head.json".
            return assembly.GetName().Name + "." + resourceName.Replace(" ", "_")
                       .Replace("\\", ".")
                       .Replace("/", ".");
        }

        public static bool PortAvailable(int port)
        {
            var portAvailable = true;
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();

            // Checks active TCP connections and listening sockets, so a port that is bound but
            // idle counts as taken too.
            TcpConnectionInformation[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections();

            foreach (TcpConnectionInformation tcpi in tcpConnInfoArray)
            {
                if (tcpi.LocalEndPoint.Port == port)
                {
                    portAvailable = false;
                    break;
                }
            }

            // Only TCP is checked; a port used only by UDP still counts as available.
            if (ipGlobalProperties.GetActiveTcpListeners().Any(endPoint => endPoint.Port == port))
            {
                portAvailable = false;
            }

            return portAvailable;
        }

        public static bool ArrayEquals(byte[] a, byte[] b)
        {
            // A null on either side gives false, even when both are null; two empty arrays are
            // equal.
            if (a == null)
            {
                return false;
            }

            if (b == null)
            {
                return false;
            }
            
            if (a.Length != b.Length)
            {
                return false;
            }

            for (var i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }

            return true;
        }
        
        // https://stackoverflow.com/questions/30002506/how-to-check-for-windows-version-number-like-1607-or-later/30007658
        private static int releaseNum = -1;
        public static int GetReleaseId()
        {
            // -1 means not yet read. A missing or non-numeric ReleaseId leaves it at -1, so the
            // registry is read again on the next call.
            if (releaseNum < 0)
            {
                string releaseId = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    "ReleaseId",
                    "").ToString();            
                Logger.Warn("Release Id : " + releaseId);
                if (int.TryParse(releaseId, out var val))
                {
                    releaseNum = val;
                }
            }
            
            Logger.Warn("releaseNum : " + releaseNum);
            
            return releaseNum;
        }


        public static string GetOsName()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    // Returns the registry's ProductName text; any exception yields "Undefined OS"
                    // instead.
                    return (string) key.GetValue("ProductName");
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
                return "Undefined OS";
            }
        }
    }
}
