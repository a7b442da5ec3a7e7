/*
 * Data shapes for the studio WebSocket messages: an envelope pairing a message type with a string
 * payload, and the payload objects for config lists, player state and errors.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
namespace TorviLor.Audio.Model
{
    class MessageFormat
    {
        [JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
        public AthMessageType MessageType { get; set; }
        /// <summary>
        /// Holds nested JSON or a plain id or number, depending on MessageType.
        /// </summary>
        public string Message { get; set; }
    }

    class ConfigMessage
    {
        public List<AudioToHapticSetting> Settings { get; set; }

        public bool ShouldUpdate { get; set; }

        public string CurrentId { get; set; }
        public int CurrentModeIndex { get; set; }
    }

    class PlayerStateMessage
    {
        public bool IsPlaying { get; set; }
        public bool IsAudioToHapticOn { get; set; }
    }

    class AthErrorMessage
    {
        public string Error { get; set; }
        public string ErrorMessage { get; set; }
    }
}
