namespace TorviLor.Audio.Utils
{
    using System.Collections.ObjectModel;

    using CSCore.CoreAudioAPI;

    /// <summary>
    /// The active render endpoints the user can capture from, and the one chosen. A null
    /// SelectedDevice means the default endpoint.
    /// </summary>
    public class AudioDeviceWatcher
    {
        public AudioDeviceWatcher()
        {
            foreach (var device in new MMDeviceEnumerator().EnumAudioEndpoints(DataFlow.Render, DeviceState.Active))
            {
                Devices.Add(device);
            }
        }

        public ObservableCollection<MMDevice> Devices { get; } = new ObservableCollection<MMDevice>();

        public MMDevice SelectedDevice { get; set; }
    }
}
