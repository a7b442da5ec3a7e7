namespace TorviLor.Audio.Utils
{
    using System;
    using System.Collections.ObjectModel;

    using CSCore.CoreAudioAPI;

    using log4net;

    /// <summary>
    /// The active render endpoints the user can capture from, and the one chosen. A null
    /// SelectedDevice means the default endpoint.
    /// </summary>
    public class AudioDeviceWatcher
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AudioDeviceWatcher));

        public AudioDeviceWatcher()
        {
            try
            {
                foreach (var device in new MMDeviceEnumerator().EnumAudioEndpoints(DataFlow.Render, DeviceState.Active))
                {
                    Devices.Add(device);
                }
            }
            catch (Exception e)
            {
                Logger.Error("EnumAudioEndpoints() " + e.Message, e);
            }
        }

        public ObservableCollection<MMDevice> Devices { get; } = new ObservableCollection<MMDevice>();

        public MMDevice SelectedDevice { get; set; }
    }
}
