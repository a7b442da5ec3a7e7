/*
 * Plain holder pairing a WebSocket with its current connection status.
 */
namespace TorviLor.Utils
{
    using WebSocketSharp;

    internal class Connection
    {
        public ConnectStatus IsConnected { get; set; }

        public WebSocket WebSocket { get; set; }
    }
}
