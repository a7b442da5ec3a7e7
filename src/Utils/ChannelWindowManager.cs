/*
 * Keeps at most one channel window per setting type, reusing it while it is open and forgetting it
 * once it is closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TorviLor.Audio.Model;
using TorviLor.Windows;

using log4net;

namespace TorviLor.Utils
{
    internal class ChannelWindowManager : IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ChannelWindowManager));
        private readonly Dictionary<SettingType, WindowChannelView> _maps;

        public ChannelWindowManager()
        {
            _maps = new Dictionary<SettingType, WindowChannelView>();
        }

        public void Show(SettingType type)
        {
            if (!_maps.ContainsKey(type))
            {
                _maps[type] = new WindowChannelView();
                _maps[type].Header.Text = SettingTypeUtils.ToString(type);
                // Removing the entry on close means the next Show for this type builds a fresh
                // window.
                _maps[type].Closed += (o, args) =>
                    {
                        _maps.Remove(type);
                    };
            }

            // An existing window is re-pointed at the type and brought to the front.
            _maps[type].ChannelView.SettingType = type;
            _maps[type].Show();
            _maps[type].Activate();
        }

        public void Dispose()
        {
            // Iterates a copy because closing a window fires its Closed handler, which removes
            // that entry from the dictionary during the loop.
            foreach (var v in _maps.Values.ToArray())
            {
                try
                {
                    v.Close();
                }
                catch (Exception e)
                {
                    Logger.Error("Dispose()" + e.Message);
                }
            }
        }
    }
}
