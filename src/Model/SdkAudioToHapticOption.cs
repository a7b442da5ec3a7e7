namespace TorviLor.Model
{
    /// <summary>
    /// Audio-to-haptic state set through /v1/api/audio-to-haptic/on and reset by /off.
    /// </summary>
    public class SdkAudioToHapticOption
    {
        public float Volume { get; set; }

        public bool IsAudioToHapticOn { get; set; }
    }
}
