/*
 * Shows one level bar per audio channel and refreshes it every 50 ms while the view is loaded,
 * reading the player's Values array on the UI thread. In surround mode eight bars take Values from
 * index 2 onward. In stereo mode only the first two bars are used, fed from Values 0 and 1.
 * Clicking a channel opens its settings window through ChannelWindowManager.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using TorviLor.Audio;
using TorviLor.Audio.Model;
using TorviLor.Utils;
using log4net;

namespace TorviLor.Views
{
    /// <summary>
    /// ChartView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ChartView
    {
        /// <summary>
        /// The stereo array reuses x0 and x1, so the stereo bars and the first two surround bars
        /// are the same controls.
        /// </summary>
        private readonly Rectangle[] _rectangles = new Rectangle[8];
        private readonly Rectangle[] _rectanglesForStereo = new Rectangle[2];
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ChartView));
        public ChartView()
        {
            InitializeComponent();
            // The timer is created on the first Loaded only. Later loads do not attach
            // TimerOnElapsed a second time, but start the timer again after Unloaded stopped it.
            Timer timer = null;

            Loaded += (sender, args) =>
            {
                if (timer == null)
                {
                    timer = new Timer(50);
                    timer.Elapsed += TimerOnElapsed;
                    // The arrays are filled only in this first-Loaded block, so they stay null
                    // until then; the null check in the tick guards against that.
                    _rectangles[0] = x0;
                    _rectangles[1] = x1;
                    _rectangles[2] = x2;
                    _rectangles[3] = x3;
                    _rectangles[4] = x4;
                    _rectangles[5] = x5;
                    _rectangles[6] = x6;
                    _rectangles[7] = x7;
                    _rectanglesForStereo[0] = x0;
                    _rectanglesForStereo[1] = x1;
                }

                timer.Start();
            };

            Unloaded += (sender, args) => { timer.Stop(); };
        }

        /// <summary>
        /// The player and enable checks run on the timer thread. When either fails, no UI work is
        /// queued and the bars keep their last widths.
        /// </summary>
        private void TimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            var player = AppCtx.Get<AudioToHapticPlayer>();
            var config = AppCtx.Get<AudioToHapticConfig>();

            if (player == null)
            {
                return;
            }

            if (!config.IsEnable)
            {
                return;
            }

            Utilities.RunOnUiThread(this, () =>
            {
                try
                {
                    if (_rectanglesForStereo[0] == null)
                    {
                        Logger.Warn("null rectanlge");
                        return;
                    }


                    if (player.CanOperateSurroundSound)
                    {
                        // Values[i] drives _rectangles[i - 2]: Values[2] sizes x0 and Values[9]
                        // sizes x7. Width is 200 plus the value, clamped at 0.
                        for (var i = 2; i < player.Values.Length; i++)
                        {
                            _rectangles[i - 2].Width = Math.Max(0, 200 + player.Values[i]);
                        }
                    }
                    else
                    {
                        // Stereo uses only Values[0] and Values[1], for x0 and x1, with the same
                        // 200-plus-value width rule.
                        for (var i = 0; i < 2; i++)
                        {
                            _rectanglesForStereo[i].Width = Math.Max(0, 200 + player.Values[i]);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so a failed tick does not stop later ticks.
                    Logger.Error(ex.Message ?? "", ex);
                }
            });
        }

        /// <summary>
        /// Each click handler asks the shared ChannelWindowManager to show the window for one fixed
        /// SettingType; the handlers differ only in that type.
        /// </summary>
        private void LeftClick(object sender, RoutedEventArgs e)
        {
            AppCtx.Get<ChannelWindowManager>().Show(SettingType.StereoLeft);
        }

        private void RightClick(object sender, RoutedEventArgs e)
        {
            AppCtx.Get<ChannelWindowManager>().Show(SettingType.StereoRight);
        }

        private void CenterClick(object sender, RoutedEventArgs e)
        {
            AppCtx.Get<ChannelWindowManager>().Show(SettingType.SurroundCenter);
        }

        private void SubwooferClick(object sender, RoutedEventArgs e)
        {
            AppCtx.Get<ChannelWindowManager>().Show(SettingType.SurroundSubWoofer);
        }

        private void BackLeftClick(object sender, RoutedEventArgs e)
        {
            AppCtx.Get<ChannelWindowManager>().Show(SettingType.SurroundBackLeft);
        }

        private void BackRightClick(object sender, RoutedEventArgs e)
        {
            AppCtx.Get<ChannelWindowManager>().Show(SettingType.SurroundBackRight);
        }

        private void SideLeftClick(object sender, RoutedEventArgs e)
        {
            AppCtx.Get<ChannelWindowManager>().Show(SettingType.SurroundSideLeft);
        }

        private void SideRightClick(object sender, RoutedEventArgs e)
        {
            AppCtx.Get<ChannelWindowManager>().Show(SettingType.SurroundSideRight);
        }
    }
}
