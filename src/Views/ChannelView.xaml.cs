/*
 * Builds a column of 15 SubFilterView bands, each labelled with the frequency that
 * Constants.GetLowRange gives for its index. While the view is loaded, a 50 ms timer redraws every
 * band on the UI thread. Each redraw looks up the audio source for SettingType from the shared
 * AudioToHapticPlayer. From that source, each band's bar width comes from its dB value and each of
 * its histogram cells gets a heat-map color.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Timers;
using System.Windows;
using TorviLor.Audio;
using TorviLor.Audio.Model;
using TorviLor.Utils;
using TorviLor.Audio.Utils;
using log4net;

namespace TorviLor.Views
{
    /// <summary>
    /// Interaction logic for ChannelView.xaml
    /// </summary>
    public partial class ChannelView
    {
        public ChannelView()
        {
            InitializeComponent();
            for (var i = 0; i < _rectangles.Length; i++)
            {
                var value = Audio.Model.Constants.GetLowRange(i, (int) AudioToHapticSourceCollection.FFT_SIZE).Frequency;
                var label = value + " Hz";
                // Values above 1000 are shown in kHz to one decimal, e.g. 2500 becomes "2.5 kHz";
                // smaller values keep the plain Hz label.
                if (value > 1000)
                {
                    label = Math.Round(value / 1000d, 1) + " kHz";
                }

                var filterRect = new SubFilterView
                {
                    Label = {Content = label}
                };

                _rectangles[i] = filterRect;
                Container.Children.Add(filterRect);
            }

            // System.Timers.Timer raises Elapsed on a pool thread, which is why TimerOnElapsed
            // goes through RunOnUiThread instead of touching controls directly.
            var timer = new Timer(50);
            timer.Elapsed += TimerOnElapsed;

            Loaded += (sender, args) => { timer.Start(); };

            Unloaded += (sender, args) => { timer.Stop(); };
        }

        /// <summary>
        /// Invoke waits until the action has run on the dispatcher thread. With no current
        /// Application or dispatcher, nothing runs, and any exception is logged with the caller's
        /// type rather than passed on.
        /// </summary>
        public static void RunOnUiThread(object caller, Action action)
        {
            try
            {
                Application.Current?.Dispatcher?.Invoke(action);
            }
            catch (Exception e)
            {
                _logger.Error($"RunOnUiThread : {caller.GetType()} {e}");
            }
        }

        private void TimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            RunOnUiThread(this, UpdateFilterUi);
        }

        private static readonly ILog _logger = LogManager.GetLogger(typeof(ChannelView));
        [SuppressMessage("ReSharper", "ArrangeThisQualifier")]
        public SettingType SettingType { get; set; }
        private static readonly ColorHeatMap ColorHeatMap = new ColorHeatMap();

        private readonly SubFilterView[] _rectangles = new SubFilterView[15];

        private void UpdateFilterUi()
        {
            try
            {
                var player = AppCtx.Get<AudioToHapticPlayer>();
                //LogicalChannel 호환성유지
                var type = SettingType;
                // With surround output available, Unknown is read as front left and StereoRight as
                // front right, so a stereo-configured view still finds a surround source.
                if (player.CanOperateSurroundSound)
                {
                    if (type == SettingType.Unknown)
                    {
                        type = SettingType.SurroundFrontLeft;
                    }
                    else if (type == SettingType.StereoRight)
                    {
                        type = SettingType.SurroundFrontRight;
                    }
                }
                var source = player?.AudioToHapticSourceCollection?.GetSource(type);

                if (source == null)
                {
                    return;
                }

                var dbValues = source.DbValues;
                var dbHisogram = source.DbHistogram;

                // The loop length comes from the source, so DbValues must have at most 15 entries,
                // and each DbHistogram row at least 20 columns, to stay inside the view arrays.
                for (var i = 0; i < dbValues.Length; i++)
                {
                    // Width is 200 plus the dB value, clamped at 0: -60 dB gives 140, -250 dB
                    // gives 0.
                    _rectangles[i].Rectangle.Width = Math.Max(0, 200 + dbValues[i]);

                    for (var j = 0; j < _rectangles[i].Rectangles.Length; j++)
                    {
                        // Histogram counts are doubled and capped at 255, e.g. 100 becomes 200 and
                        // 140 becomes 255, then mapped on a 256-step heat map.
                        var value = Math.Min(255, dbHisogram[i, j] * 2);

                        _rectangles[i].Brushes[j].Color = ColorHeatMap.GetColorForValue(value, 256);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e.Message ?? "", e);
            }
        }
    }
}
