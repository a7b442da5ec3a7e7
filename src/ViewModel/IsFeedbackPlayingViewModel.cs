/*
 * Mirrors the HapticFeedbackPlayer's IsPlaying flag for the view and lets the user toggle it. When
 * the player's flag changes, the copy is updated, the studio receiver is sent the new player
 * state, and an on or off notification is shown. A change of the audio-to-haptic enable flag also
 * resends the player state.
 */
using System.Windows;
using TorviLor.Helpers;
using TorviLor.Internal;
using TorviLor.Utils;
using TorviLor.WebSocket;
using log4net;

namespace TorviLor.ViewModel
{
    internal class IsFeedbackPlayingViewModel : PropertyChangedBase
    {
        private string OnMessage = "Haptic feedback on";
        private string OffMessage = "Haptic feedback off";

        public bool IsPlaying { get; set; }
        public RelayCommand ToggleCommand { get; set; }

        public IsFeedbackPlayingViewModel()
        {
            var player = AppCtx.Get<HapticFeedbackPlayer>();
            var receiver = AppCtx.Get<StudioReceiver>();
            var audioConfig = AppCtx.Get<AudioToHapticConfig>();

            IsPlaying = player.IsPlaying;
            player.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(HapticFeedbackPlayer.IsPlaying))
                {
                    IsPlaying = player.IsPlaying;
                    OnPropertyChanged(nameof(IsPlaying));

                    receiver.SendPlayerState();
                    ErrorMessageViewModel.Instance?.Notify(IsPlaying ? OnMessage : OffMessage, MessageType.Notification);
                }
            };
            
            audioConfig.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(AudioToHapticConfig.IsEnable))
                {
                    receiver.SendPlayerState();
                }
            };

            ToggleCommand = new RelayCommand(Toggle);
        }

        /// <summary>
        /// Only flips the player's flag; the player handler in the constructor then updates
        /// IsPlaying and shows the notification.
        /// </summary>
        private void Toggle(object obj)
        {
            var player = AppCtx.Get<HapticFeedbackPlayer>();
            player.IsPlaying = !player.IsPlaying;
        }
    }
}
