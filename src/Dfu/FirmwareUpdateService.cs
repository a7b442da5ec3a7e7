/*
 * Looks up firmware release info per firmware service, decides whether a device needs an update,
 * and drives a full update. GetUpdateInfo fetches a JSON description from a URL built from a
 * settings template and keeps the raw JSON in a per-instance cache, so IsNeedToUpdate and a later
 * GetFirmware on the same instance reuse one download. GetFirmware downloads the zip, unpacks it
 * through ButtonlessDfu, switches the device into boot loader mode, waits, and then hands the
 * packets and callbacks to ButtonlessDfu.DoFirmwareUpdate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorviLor.Bluetooth;
using TorviLor.Utils;
using log4net;
using Newtonsoft.Json;
using System.Net;
using System.IO;

namespace TorviLor.Dfu
{
    class FirmwareUpdateService
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(FirmwareUpdateService));
        private static string FirmwareSite => Properties.Settings.Default.FirmwareSite;

        /// <summary>
        /// Maps a request URL to its JSON body. Entries are added only after a successful parse and
        /// are never removed.
        /// </summary>
        private readonly Dictionary<string, string> _cache = new Dictionary<string, string>();

        /// <summary>
        /// Any exception along the way is reported through complete(false, ...) and logged.
        /// Otherwise, complete is only passed on to DoFirmwareUpdate; this method does not call it
        /// itself.
        /// </summary>
        public async Task GetFirmware(TactosyDevice device, Action<long, long, string> progress, Action<bool, string> complete)
        {
            try
            {
                progress(100, 0, "Downloading firmware");
                
                var info = await GetUpdateInfo(device.DeviceType.FirmwareService);

                if (info == null)
                {
                    complete(false, "Cannot get update information");
                    return;
                }

                // The local name joins service and version, so version "1.2" gives
                // "<service>_1.2.zip". The file is stored in a TorviLor subfolder of the app data
                // folder.
                var filenameZip = device.DeviceType.FirmwareService + "_" + info.Version + ".zip";
                var fileUrl = info.DownloadUrl;

                var folder = Utils.Constants.AppDataFolder;
                var file = Path.Combine(folder, "TorviLor/" + filenameZip);

                Logger.Warn("Download firmware from " + file);
                Directory.CreateDirectory(Path.GetDirectoryName(file));

                using (WebClient wc = new WebClient())
                {
                    wc.DownloadFile(fileUrl, file);
                }


                progress(100, 0, "Download completed");

                // The package is unpacked before the boot loader switch, so a bad archive fails
                // while the device is still in normal mode.
                var result = ButtonlessDfu.DfuUpdate(file);
                
                Logger.Warn($"Change to Dfu: {device.Id}");
                
                progress(100, 0, "Changing to boot loader mode");

                
                await ButtonlessDfu.EnterBootloaderMode(device.DfuControlChar);

                // Blocking pause that gives the device time to restart into boot loader mode
                // before the transfer begins.
                Thread.Sleep(4000);
                progress(100, 0, "Now boot loader mode");

                var initPacket = result.Item1;
                var dfuData = result.Item2;
                
                Logger.Warn($"Start Firmware Update: {device.Id}, " + $"size : {dfuData.Length}");


                await ButtonlessDfu.DoFirmwareUpdate(device.Id, initPacket, dfuData, progress, complete);

            }
            catch (Exception ex)
            {
                complete(false, "Failed " + ex.Message);
                Logger.Error(ex.Message ?? "", ex);
            }
        }

        /// <summary>
        /// Returns true only when the published version is strictly newer. Missing info or an
        /// unparsable version string yields false.
        /// </summary>
        public async Task<bool> IsNeedToUpdate(string service, Version currentVersion)
        {
            try
            {
                var info = await GetUpdateInfo(service);

                if (info == null)
                {
                    return false;
                }

                info.ActualVersion = new Version(info.Version);

                if (currentVersion.CompareTo(info.ActualVersion) >= 0)
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Error("IsNeedToUpdate " + service, e);
                return false;
            }
        }

        private async Task<UpdateInfo> GetUpdateInfo(string service)
        {
            try
            {
                // FirmwareSite is a format string whose {0} receives the service name.
                string url = string.Format(FirmwareSite, service);

                string json;

                if (_cache.ContainsKey(url))
                {
                    json = _cache[url];
                }
                else
                {
                    using (var client = new WebClient())
                    {
                        json = await client.DownloadStringTaskAsync(url);
                    }
                }


                UpdateInfo value = JsonConvert.DeserializeObject<UpdateInfo>(json);

                // Only JSON that parsed to a value is cached, so a failed lookup is tried again on
                // the next call.
                if (value != null && !_cache.ContainsKey(url))
                {
                    _cache[url] = json;
                }

                return value;
            }
            catch (Exception e)
            {
                Logger.Error("GetUpdateInfo " + service, e);
                return null;
            }
        }
    }
}
