/*
 * Keeps a string-keyed map of string values and persists it as one JSON text in the
 * PairedDeviceInfos application setting. Typed getters and setters convert to and from strings.
 * Every setter and removal serialises the whole map and saves the settings at once.
 */
namespace TorviLor.Utils
{
    using System;
    using System.Collections.Concurrent;

    using Bhaptics.Tact;

    using Newtonsoft.Json;

    public class ConfigHelper : IDisposable
    {
        private readonly ConcurrentDictionary<string, string> _configMap;

        public ConfigHelper()
        {
            // An empty setting and unreadable JSON both start from an empty map; the next save
            // then overwrites the stored text.
            if (string.IsNullOrEmpty(TorviLor.Properties.Settings.Default.PairedDeviceInfos))
            {
                _configMap = new ConcurrentDictionary<string, string>();
                return;
            }

            try
            {
                _configMap =
                    JsonConvert.DeserializeObject<ConcurrentDictionary<string, string>>(
                        TorviLor.Properties.Settings.Default.PairedDeviceInfos);
            }
            catch (Exception)
            {
                _configMap = new ConcurrentDictionary<string, string>();
            }
        }

        /// <summary>
        /// A missing key and text that is not a boolean both yield defaultValue; bool.TryParse
        /// accepts the True and False that SetBoolean writes, in any case.
        /// </summary>
        public bool GetBoolean(string key, bool defaultValue = false)
        {
            string value = GetString(key);
            if (value == null)
            {
                return defaultValue;
            }

            bool result;
            if (bool.TryParse(value, out result))
            {
                return result;
            }

            return defaultValue;
        }

        public void SetBoolean(string key, bool value)
        {
            SetString(key, value.ToString());
        }

        public void SetString(string key, string value)
        {
            _configMap[key] = value;
            Save();
        }

        private void Save()
        {
            TorviLor.Properties.Settings.Default.PairedDeviceInfos = JsonConvert.SerializeObject(_configMap);
            TorviLor.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Only an absent key gives defaultValue; a stored value is returned as it is, even when
        /// empty.
        /// </summary>
        public string GetString(string key, string defaultValue = null)
        {
            string value;
            if (_configMap.TryGetValue(key, out value))
            {
                return value;
            }

            return defaultValue;
        }

        /// <summary>
        /// Missing or non-integer text yields defaultValue, which is -1 unless given.
        /// </summary>
        public int GetInt(string key, int defaultValue = -1)
        {
            string value = GetString(key);
            if (value == null)
            {
                return defaultValue;
            }

            int result;
            if (int.TryParse(value, out result))
            {
                return result;
            }

            return defaultValue;
        }

        public void SetInt(string key, int value)
        {
            SetString(key, value.ToString());
        }

        public double GetDouble(string key, double defaultValue = -1)
        {
            string value = GetString(key);
            if (value == null)
            {
                return defaultValue;
            }

            double result;
            if (double.TryParse(value, out result))
            {
                return result;
            }

            return defaultValue;
        }

        public void SetDouble(string key, double value)
        {
            // N2 rounds to two decimals and adds group separators in the current culture, so
            // 1234.567 is stored as 1,234.57 under en-US. GetDouble parses that back as 1234.57,
            // since double.TryParse allows thousands separators.
            SetString(key, value.ToString("N2"));
        }

        public PositionType GetPositionType(string key, PositionType defaultValue)
        {
            string value = GetString(key);
            if (value == null)
            {
                return defaultValue;
            }

            // Only a missing key returns defaultValue; any stored text goes to EnumParser.
            return EnumParser.ToPositionType(value);
        }

        public void SetPositionType(string key, PositionType value)
        {
            SetString(key, value.ToString());
        }

        /// <summary>
        /// Remove and RemoveAll save the map, like the setters.
        /// </summary>
        public void Remove(string key)
        {
            // An absent key skips the save.
            if (_configMap.ContainsKey(key))
            {
                string val;
                _configMap.TryRemove(key, out val);
                Save();
            }
        }

        public void RemoveAll()
        {
            _configMap.Clear();
            Save();
        }

        public void Dispose()
        {
        }
    }
}
