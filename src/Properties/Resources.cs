namespace TorviLor.Properties
{
    /// <summary>
    /// The program's notice texts.
    /// </summary>
    internal static class Resources
    {
        /// <summary>{0} client app name, {1} number of connected clients.</summary>
        public static string NotificationConnected => "{0} connected. ({1} connected)";

        /// <summary>{0} client app name, {1} number of connected clients, {2} close reason.</summary>
        public static string NotificationDisconnected => "{0} disconnected. ({1} connected) {2}";

        public static string NotificationAnotherPlayer => "Another player is already running. Close it and start again.";

        public static string NotificationNoAthDevice => "Audio to haptic needs a connected vest or forearm device.";

        public static string NotificationSurroundNotDetected => "Surround sound not detected";

        public static string NotificationSurroundNotDetectedDesc => "Set the playback device to 5.1 or 7.1 channels to use surround mode.";
    }
}
