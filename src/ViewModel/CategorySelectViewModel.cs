/*
 * View models for the audio-to-haptic screen, both reading the shared AudioToHapticConfig from
 * AppCtx. CategorySelectViewModel turns the current category index into three mutually exclusive
 * flags and switches configuration when the user picks another category. It also listens for
 * ConfigIndex changes and refreshes the flags on the UI thread. ATHChannelVisibleViewModel mirrors
 * and toggles the config's channel view visibility.
 */
using TorviLor.Audio.Model;
using TorviLor.Bluetooth;
using TorviLor.Helpers;
using TorviLor.Internal;
using TorviLor.Utils;
using Microsoft.Win32;

namespace TorviLor.ViewModel
{
    class CategorySelectViewModel : PropertyChangedBase
    {
        public RelayCommand ChangeCategoryCommand { get; set; }
        
        /// <summary>
        /// Plain auto-properties; Selected raises their change notifications itself.
        /// </summary>
        public bool IsMusicSelected { get; set; }
        public bool IsFPS { get; set; }
        public bool IsVrSelected { get; set; }

        public CategorySelectViewModel()
        {
            ChangeCategoryCommand = new RelayCommand(ChangeCategory);
            
            var config = AppCtx.Get<AudioToHapticConfig>();

            Selected(config.Current?.CategoryIndex);
            
            config.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(AudioToHapticConfig.ConfigIndex))
                {
                    Utilities.RunOnUiThread(this, () =>
                    {
                        Selected(config.Current?.CategoryIndex);
                    });
                }
            };
        }

        /// <summary>
        /// The command parameter is a category id as a string, and int.Parse throws if it is not
        /// numeric. Nothing happens when it matches the current category or when that category has
        /// no settings. Otherwise, the first setting of the category becomes the active config.
        /// </summary>
        private void ChangeCategory(object obj)
        {
            int id = int.Parse((string) obj);

            var config = AppCtx.Get<AudioToHapticConfig>();
            var current = config.Current.CategoryIndex;

            if (id == current)
                return;

            var settings = config.GetCategorySettings(id);

            if (settings.Count == 0)
                return;
            
            var auto = settings[0];
            config.ChangeConfig(auto.Id);
            
            Selected(id);
        }
        
        /// <summary>
        /// Indexes 0, 1 and 2 select music, FPS and VR. Any other value, or null, leaves the flags
        /// as they were but still raises all three notifications.
        /// </summary>
        private void Selected(int? index)
        {
            switch (index)
            {
                case 0:
                    IsMusicSelected = true;
                    IsFPS = false;
                    IsVrSelected = false;
                    break;
                case 1:
                    IsMusicSelected = false;
                    IsFPS = true;
                    IsVrSelected = false;
                    break;
                case 2:
                    IsMusicSelected = false;
                    IsFPS = false;
                    IsVrSelected = true;
                    break;
            }

            OnPropertyChanged(nameof(IsMusicSelected));
            OnPropertyChanged(nameof(IsFPS));
            OnPropertyChanged(nameof(IsVrSelected));
        }
    }
    
    class ATHChannelVisibleViewModel : PropertyChangedBase
    {
        public RelayCommand ToggleCommand { get; set; }
        public bool IsChannelViewVisible { get; set; }

        public ATHChannelVisibleViewModel()
        {
            ToggleCommand = new RelayCommand(Toggle);
            var config = AppCtx.Get<AudioToHapticConfig>();

            IsChannelViewVisible = config.IsChannelViewVisible;
        }

        private void Toggle(object obj)
        {
            var config = AppCtx.Get<AudioToHapticConfig>();
            // The new value is written to the config and then read back from it, so the view shows
            // whatever the config kept.
            config.IsChannelViewVisible = !IsChannelViewVisible;
            this.IsChannelViewVisible = config.IsChannelViewVisible;
            
            OnPropertyChanged(nameof(IsChannelViewVisible));
        }
    }
}
