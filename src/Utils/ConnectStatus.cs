/*
 * Device link states; only Connected and Disconnected raise watcher events.
 */
namespace TorviLor.Utils
{
    public enum ConnectStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }
}
