/*
 * Keeps the list of paired devices in memory and mirrors it into the application settings as an
 * array of JSON strings, one PairedDeviceInfo each. The constructor first migrates settings from
 * an earlier version when the flag asks for it, then loads and parses the stored strings. Add,
 * Remove and RemoveAll each rewrite the whole array and save it at once, so the settings file
 * always matches the list.
 */
using System;
using System.Collections.Generic;
using TorviLor.Bluetooth;
using TorviLor.Properties;
using Newtonsoft.Json;

namespace TorviLor.Internal {
    internal class SettingsStore {

        private List<PairedDeviceInfo> _deviceInfoList;
        public SettingsStore() {
            // Upgrade copies values saved by an earlier build. If it throws, the flag stays true,
            // so the upgrade is tried again on the next start.
            if (Settings.Default.SettingsUpgradeRequired) {
                try {
                    Settings.Default.Upgrade();
                    Settings.Default.SettingsUpgradeRequired = false;
                    Settings.Default.Save();
                }
                catch (Exception)
                {
                    //スコープ変更で、ファイルが削除できない場合もある⋯⋯。
                }
            }
            _deviceInfoList = new List<PairedDeviceInfo>();

            // Entries that deserialize to null are dropped without an error.
            foreach (var pairedDevice in Settings.Default.PairedDevices) {
                var info = JsonConvert.DeserializeObject<PairedDeviceInfo>(pairedDevice);
                if (info != null) {
                    _deviceInfoList.Add(info);
                }
            }
        }

        /// <summary>
        /// Returns the live list; changing it directly skips Save, so the settings file falls
        /// behind until the next Add or Remove.
        /// </summary>
        public List<PairedDeviceInfo> GetList() {
            return _deviceInfoList;
        }

        /// <summary>
        /// No duplicate check: pairing the same device twice stores two entries, and Remove then
        /// deletes only the first.
        /// </summary>
        public void Add(TactosyDevice device) {
            var info = ToInfo(device);
            GetList().Add(info);
            Save();
        }

        public void Remove(TactosyDevice device) {
            var index = GetList().FindIndex(deviceInfo => deviceInfo.Id == device.Id);
            if (index >= 0) {
                GetList().RemoveAt(index);
            }
            // Saves even when no entry matched.
            Save();
        }

        private PairedDeviceInfo ToInfo(TactosyDevice device) {
            return new PairedDeviceInfo() {
                Name = device.Name,
                RawValue = device.Appearance,
                Id = device.Id
            };
        }

        /// <summary>
        /// Matches by Id alone; name and appearance are ignored.
        /// </summary>
        public bool IsPaired(UInt64 id) {
            return GetList().Find(info => info.Id == id) != null;
        }

        private void Save() {
            var pairedDevices = new List<string>();

            foreach (var info in _deviceInfoList) {
                pairedDevices.Add(JsonConvert.SerializeObject(info));
            }

            Settings.Default.PairedDevices = pairedDevices.ToArray();
            Settings.Default.Save();
        }

        public void RemoveAll() {
            // A new list replaces the old one, so a list obtained earlier from GetList keeps its
            // old entries.
            _deviceInfoList = new List<PairedDeviceInfo>();
            Save();
        }
    }
}
