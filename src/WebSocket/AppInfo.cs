/*
 * Holds the display name and identifier that a connecting client app reports.
 */
namespace TorviLor.WebSocket
{
    public class AppInfo{
        public string Name { get; set; }
        public string Id { get; set; }
    }
}
