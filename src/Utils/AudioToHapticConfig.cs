/*
 * Exposes audio-to-haptic options and a list of haptic settings for binding, storing everything in
 * the AudioToHaptic.Default settings store. Each simple property reads through to the store, saves
 * on every set and raises a change notification. The settings list is kept as a JSON string in the
 * store: the constructor loads it or falls back to default files. Each edit rewrites that string,
 * re-clamps the selected index and rebuilds Current and the per-category lists, so ConfigIndex and
 * Current stay in step.
 */
namespace TorviLor.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using TorviLor.Audio;
    using TorviLor.Audio.Model;
    using TorviLor.Internal;
    using log4net;
    using Newtonsoft.Json;

    using PropertyChangedBase = TorviLor.Internal.PropertyChangedBase;

    public class AudioToHapticConfig : PropertyChangedBase, IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AudioToHapticConfig));

        /// <summary>
        /// This and the other plain setters save the store on each set and notify even when the
        /// value is unchanged; only ConfigIndex skips equal values.
        /// </summary>
        public bool IsEnable
        {
            get => AudioToHaptic.Default.IsEnable;
            set
            {
                AudioToHaptic.Default.IsEnable = value;
                AudioToHaptic.Default.Save();
                OnPropertyChanged(nameof(IsEnable));
            }
        }

        public bool IsTactotOn
        {
            get => AudioToHaptic.Default.IsTactotOn;
            set
            {
                AudioToHaptic.Default.IsTactotOn = value;
                AudioToHaptic.Default.Save();
                OnPropertyChanged(nameof(IsTactotOn));
            }
        }

        public bool IsTactosyOn
        {
            get => AudioToHaptic.Default.IsTactosyOn;
            set
            {
                AudioToHaptic.Default.IsTactosyOn = value;
                AudioToHaptic.Default.Save();
                OnPropertyChanged(nameof(IsTactosyOn));
            }
        }

        public int DelayMillis
        {
            get => AudioToHaptic.Default.DelayMillis;
            set
            {
                AudioToHaptic.Default.DelayMillis = value;
                AudioToHaptic.Default.Save();
                OnPropertyChanged(nameof(DelayMillis));
            }
        }

        public bool IsSoundCouplingWithSystemSound
        {
            get => AudioToHaptic.Default.IsSoundCouplingWithSystemSound;
            set
            {
                AudioToHaptic.Default.IsSoundCouplingWithSystemSound = value;
                AudioToHaptic.Default.Save();
                OnPropertyChanged(nameof(IsSoundCouplingWithSystemSound));
            }
        }

        public bool IsVoiceMuteOn
        {
            get => AudioToHaptic.Default.IsVoiceMuteOn;
            set
            {
                AudioToHaptic.Default.IsVoiceMuteOn = value;
                AudioToHaptic.Default.Save();
                OnPropertyChanged(nameof(IsVoiceMuteOn));
            }
        }

        public bool IsChannelViewVisible
        {
            get => AudioToHaptic.Default.IsChannelViewVisible;
            set
            {
                AudioToHaptic.Default.IsChannelViewVisible = value;
                AudioToHaptic.Default.Save();
                OnPropertyChanged(nameof(IsChannelViewVisible));
            }
        }

        public bool UseSurroundSetting
        {
            get => AudioToHaptic.Default.UseSurroundSetting;
            set
            {
                AudioToHaptic.Default.UseSurroundSetting = value;
                AudioToHaptic.Default.Save();
                OnPropertyChanged(nameof(UseSurroundSetting));
            }
        }

        public int ConfigIndex
        {
            get => AudioToHaptic.Default.ConfigIndex;
            set
            {
                // An equal value returns before saving or notifying, so callers that need a
                // notification anyway raise it themselves, as Initialize and SaveSetting do.
                if (AudioToHaptic.Default.ConfigIndex == value)
                {
                    return;
                }

                AudioToHaptic.Default.ConfigIndex = value;
                AudioToHaptic.Default.Save();
                // An index outside Settings leaves Current unchanged instead of throwing, while
                // the new index is still saved.
                try
                {
                    Current = Settings[ConfigIndex];
                }
                catch (Exception)
                {
                }

                OnPropertyChanged(nameof(ConfigIndex));
            }
        }

        /// <summary>
        /// For Mix or Stereo mix
        /// </summary>
        public string CapturingDevice
        {
            get => AudioToHaptic.Default.CapturingDevice;
            set
            {
                AudioToHaptic.Default.CapturingDevice = value;
                AudioToHaptic.Default.Save();
                OnPropertyChanged(nameof(CapturingDevice));
            }
        }

        public List<AudioToHapticSetting> Settings { get; private set; }

        public List<List<AudioToHapticSetting>> CategorySettings { get; private set; }

        public AudioToHapticSetting Current { get; private set; }

        /// <summary>
        /// A pending upgrade is tried once; if it throws, the flag stays set and loading continues
        /// with whatever the store holds.
        /// </summary>
        public AudioToHapticConfig()
        {
            if (AudioToHaptic.Default.SettingsUpgradeRequired)
            {
                try
                {
                    AudioToHaptic.Default.Upgrade();
                    AudioToHaptic.Default.SettingsUpgradeRequired = false;
                    AudioToHaptic.Default.Save();
                }
                catch (Exception)
                {
                }
            }

            Initialize();
        }

        private void Initialize()
        {
            // Cleared first so that an empty list and a failed parse both fall through to the
            // default files below.
            Settings = null;
            var config = AudioToHaptic.Default.AudioToHapticConfig;
            if (!string.IsNullOrEmpty(config))
            {
                try
                {
                    // Read back with default Json.NET settings, which match property names
                    // regardless of case and accept enum names, so the camel-case text written by
                    // SaveSetting loads.
                    var setting = JsonConvert.DeserializeObject<List<AudioToHapticSetting>>(config);
                    if (setting.Count > 0)
                    {
                        Settings = setting;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("DeserializeObject() " + config + " " + e.Message, e);
                }
            }

            if (Settings == null)
            {
                Settings = DynamicConfig.DefaultConfig.LoadDefaultFiles();
            }

            // Clamps a stored index that points past the list: with index 5 and three settings,
            // Min(5, 2) selects index 2, and the setter saves it.
            ConfigIndex = Math.Min(ConfigIndex, Settings.Count - 1);
            Current = Settings[ConfigIndex];
            CategorySettings = DynamicConfig.DefaultConfig.Convert(Settings);
            // Raised explicitly because the ConfigIndex setter stays silent when the clamp leaves
            // the value unchanged, and IsEnable may have changed after a reset.
            OnPropertyChanged(nameof(ConfigIndex));
            OnPropertyChanged(nameof(IsEnable));
        }

        /// <summary>
        /// Selects the first setting whose Id matches; an unknown id changes nothing. Current is
        /// set before ConfigIndex because the setter returns early when the index is unchanged.
        /// </summary>
        public void ChangeConfig(string id)
        {
            for (int i = 0; i < Settings.Count; i++)
            {
                if (Settings[i].Id == id)
                {
                    Current = Settings[i];
                    ConfigIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Only category indices 0 to 2 are served, and only those present in CategorySettings;
        /// anything else gets the shared empty list.
        /// </summary>
        public List<AudioToHapticSetting> GetCategorySettings(int categoryIndex)
        {
            if (categoryIndex < 0 || categoryIndex > 2)
            {
                return DynamicConfig.DefaultConfig.EmptyList;
            }

            if (categoryIndex >= CategorySettings.Count)
            {
                return DynamicConfig.DefaultConfig.EmptyList;
            }

            return CategorySettings[categoryIndex];
        }

        /// <summary>
        /// Remove setting with Id.
        /// Returns -1 when the last remaining setting would be removed,
        /// otherwise the index of the setting to select.
        /// </summary>
        public int RemoveSetting(string id)
        {
            // The last remaining setting is never removed. An unknown id removes nothing but still
            // saves. The return value is the selection after the removal: the same setting when
            // another one was removed, for example 1 after removing index 0 while 2 was selected,
            // else the new last index.
            int target = Settings.FindIndex(f => f.Id == id);
            // Compared before the removal shifts the indices.
            bool removesSelected = target == ConfigIndex;
            if (target >= 0)
            {
                if (Settings.Count <= 1)
                {
                    return -1;
                }

                Settings.RemoveAt(target);
                if (target < ConfigIndex)
                {
                    // Writes the store directly, bypassing the setter, so the index keeps pointing
                    // at the same setting; SaveSetting then re-reads Current from the new index.
                    AudioToHaptic.Default.ConfigIndex--;
                }
            }

            SaveSetting();
            // When the selected setting was removed, ConfigIndex kept its old value and
            // SaveSetting clamped it: removing index 2 of three while it is selected leaves index
            // 1 selected and returns 1.
            return removesSelected ? Settings.Count - 1 : ConfigIndex;
        }

        /// <summary>
        /// Replaces the setting with the same Id in place, keeping its position, or appends it and
        /// reports that through isAddMode. Either way, the list is saved and Current refreshed.
        /// </summary>
        public void UpdateConfig(AudioToHapticSetting audioToHapticSetting, out bool isAddMode)
        {
            int target = Settings.FindIndex(f => f.Id == audioToHapticSetting.Id);
            isAddMode = false;
            if (target < 0)
            {
                Settings.Add(audioToHapticSetting);
                isAddMode = true;
            }
            else
            {
                Settings[target] = audioToHapticSetting;
            }

            SaveSetting();
        }

        public void ResetConfig()
        {
            try
            {
                // After Reset, Initialize rebuilds the list from whatever the store now holds,
                // falling back to the default files when the stored JSON is empty.
                AudioToHaptic.Default.Reset();
                AudioToHaptic.Default.Save();
                Initialize();
                Logger.Info("ResetConfig");
            }
            catch (Exception e)
            {
                Logger.Error("ResetConfig " + e.Message, e);
            }
        }

        /// <summary>
        /// Persists the list, then re-clamps the selection and refreshes Current. The try absorbs
        /// an out-of-range index, such as on an empty list, leaving Current as it was; the category
        /// lists are rebuilt either way.
        /// </summary>
        private void SaveSetting()
        {
            // Written with the JsonSupport settings: camel-case property names and enums as their
            // names.
            var json = JsonConvert.SerializeObject(Settings, JsonSupport.SerializerSettings);

            AudioToHaptic.Default.AudioToHapticConfig = json;
            AudioToHaptic.Default.Save();
            try
            {
                ConfigIndex = Math.Min(ConfigIndex, Settings.Count - 1);
                Current = Settings[ConfigIndex];
                OnPropertyChanged(nameof(ConfigIndex));
            }
            catch (Exception)
            {
            }

            CategorySettings = DynamicConfig.DefaultConfig.Convert(Settings);
        }

        /// <summary>
        /// Has nothing to release; AppCtx.Dispose still calls it because the class is registered
        /// there and implements IDisposable.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
