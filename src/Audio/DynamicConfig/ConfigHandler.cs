/*
 * Serves the audio-to-haptic studio WebSocket. A new session is kept only while it is the sole
 * studio session, and then it receives the current config and player state. Each incoming text is
 * a JSON envelope, and its type decides how the shared config, haptic player and feedback player
 * held in AppCtx are changed. The envelope's Message field carries a nested JSON string or a plain
 * id or number. Config replies go out through StudioReceiver, while errors are sent back on this
 * session only. Any exception while handling a message is logged and swallowed, so a bad message
 * gets no reply.
 */
using System;
using TorviLor.Audio.Model;
using TorviLor.Utils;
using TorviLor.WebSocket;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;
namespace TorviLor.Audio.DynamicConfig
{
    public class ConfigHandler : WebSocketBehavior
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ConfigHandler));

        protected override void OnOpen()
        {
            // websocket-sharp drops a session whose first message comes while OnOpen runs (it hands
            // it on by BeginInvoke, which .NET lacks): the opening work runs on the pool, and a
            // message that came already is handled here.
            System.Threading.Tasks.Task.Run(Open);
            foreach (var message in Context.WebSocket.EarlyMessages())
            {
                OnMessage(message);
            }
        }

        private void Open()
        {
            base.OnOpen();

            // A second studio connection is refused: when the receiver counts more than one
            // session, this one is closed before any config or state is sent to it.
            var sessionCount = AppCtx.Get<StudioReceiver>().GetAudioStudioSessionCount();
            if (sessionCount > 1)
            {
                Sessions.CloseSession(ID);
                return;
            }

            SendAudioToHapticConfig(true);
            SendPlayerState();
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var str = e.Data;

            var settings = AppCtx.Get<AudioToHapticConfig>();
            var player = AppCtx.Get<AudioToHapticPlayer>();
            var hapticFeedbackPlayer = AppCtx.Get<HapticFeedbackPlayer>();

            try
            {
                // Malformed JSON throws here and ends in the catch below, with nothing sent back.
                var message = LoadMessage(str);

                if (message.MessageType == AthMessageType.Config)
                {
                    // A config whose version is not 1.1, or that fails to parse, is dropped
                    // without a reply.
                    if (LoadConfig(message.Message, out var s))
                    {
                        // Exactly two audio modes are accepted; any other count is logged, and the
                        // unchanged config is resent so the client gets the current state again.
                        if (s.AudioModes.Length == 2)
                        {
                            settings.UpdateConfig(s, out var shouldUpdate);
                            if (shouldUpdate)
                            {
                                // When UpdateConfig reports a change, the selection moves to the
                                // last entry in Settings before the list is resent.
                                settings.ConfigIndex = settings.Settings.Count - 1;
                                SendAudioToHapticConfig(true);
                            }
                            else
                            {
                                settings.ConfigIndex = settings.ConfigIndex;
                                SendAudioToHapticConfig(true);
                            }
                        }
                        else
                        {
                            Logger.Error("Configuration is wrong");
                            SendAudioToHapticConfig(true);
                        }
                    }
                }
                else if (message.MessageType == AthMessageType.RemoveConfig)
                {
                    // The value returned by RemoveSetting becomes the new selection; -1 (the last
                    // setting is kept) leaves it as it is.
                    var index = settings.RemoveSetting(message.Message);
                    if (index >= 0)
                    {
                        settings.ConfigIndex = index;
                    }
                    SendAudioToHapticConfig(true);
                }
                else if (message.MessageType == AthMessageType.SelectConfig)
                {
                    // An unknown id (index -1) or the id already selected sends nothing; otherwise
                    // the config is resent with shouldUpdate false.
                    var index = settings.Settings.FindIndex(haptic => haptic.Id == message.Message);
                    if (index >= 0 && settings.ConfigIndex != index)
                    {
                        settings.ConfigIndex = index;
                        SendAudioToHapticConfig();
                    }
                }
                else if (message.MessageType == AthMessageType.ChangeMode)
                {
                    // Only 1 selects surround, so 0 or any other number selects the other setting;
                    // text that is not a number is ignored.
                    if (int.TryParse(message.Message, out var modeIndex))
                    {
                        settings.UseSurroundSetting = modeIndex == 1;
                        // The surround choice is kept even when the player cannot drive surround
                        // sound; the client is only warned, and the config is still sent.
                        if (settings.UseSurroundSetting && !player.CanOperateSurroundSound)
                        {
                            SendError(new AthErrorMessage
                            {
                                Error = Properties.Resources.NotificationSurroundNotDetected,
                                ErrorMessage = Properties.Resources.NotificationSurroundNotDetectedDesc
                            });
                        }

                        SendAudioToHapticConfig();
                    }
                }
                else if (message.MessageType == AthMessageType.PlayerState)
                {
                    // Player state is applied silently: nothing is sent back.
                    var context = message.Message.Deserialize<PlayerStateMessage>();
                    settings.IsEnable = context.IsAudioToHapticOn;
                    hapticFeedbackPlayer.IsPlaying = context.IsPlaying;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("OnMessage: " + ex.Message);
            }
        }

        void SendAudioToHapticConfig(bool shouldUpdate = false)
        {
            // The null-conditional call means nothing is sent when AppCtx has no StudioReceiver.
            AppCtx.Get<StudioReceiver>()?.SendAudioToHapticConfig(shouldUpdate);
        }

        void SendPlayerState()
        {
            AppCtx.Get<StudioReceiver>()?.SendPlayerState();
        }

        void SendError(AthErrorMessage errorMessage)
        {
            // The error object is serialized into the Message string of an Error envelope, so it
            // travels as nested JSON inside the envelope.
            var message = new MessageFormat { MessageType = AthMessageType.Error, Message = errorMessage.Serialize() };
            Send(message.Serialize());
        }

        private static MessageFormat LoadMessage(string str)
        {
            return str.Deserialize<MessageFormat>();
        }

        /// <summary>
        /// Accepts a config only when its version field, spelled version or Version, reads exactly
        /// 1.1. The text is parsed once as a JObject to read that field and again into
        /// AudioToHapticSetting. A null result from the second parse returns false.
        /// </summary>
        private static bool LoadConfig(string str, out AudioToHapticSetting result)
        {
            var obj = JsonConvert.DeserializeObject<JObject>(str);

                var version = obj.GetValue("version");
                if (version == null)
                {
                    version = obj.GetValue("Version");
                }

                if (version != null && version.ToString() == "1.1")
                {
                    var config = str.Deserialize<AudioToHapticSetting>();

                    result = config;
                    return config != null;
                }

                result = null;
                return false;

        }
    }
}
