namespace TorviLor.Bluetooth
{
    /// <summary>
    /// What SettingsStore keeps of a paired device, so it can be listed again after a restart.
    /// </summary>
    public class PairedDeviceInfo
    {
        public string Name { get; set; }
        public ushort RawValue { get; set; }
        public ulong Id { get; set; }
    }
}
