namespace TorviLor.Model
{
    using System.Collections.Generic;

    using Bhaptics.Tact;

    /// <summary>
    /// One play request: Type "frame", "turnOff", "turnOffAll", or anything else to play the
    /// registered Key. Parameter values stay as Newtonsoft reads them (string, long or JObject).
    /// </summary>
    public class SubmitRequest
    {
        public string Type { get; set; }

        public string Key { get; set; }

        public Frame Frame { get; set; }

        public Dictionary<string, object> Parameters { get; set; }
    }
}
