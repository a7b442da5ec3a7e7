/*
 * Defines the selectable color presets for an overlay and a view model that tracks the chosen
 * preset and an opacity. ColorSet.List holds a blue and a red preset, each pairing a glow color
 * with a radial gradient circle brush. OverlayViewModel starts on the first preset and switches
 * presets through ChangeColorCommand, which takes a list index and raises change notifications for
 * both the index and the set.
 */
using System;
using System.Media;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TorviLor.Bluetooth;
using TorviLor.Helpers;
using TorviLor.Internal;
using TorviLor.Utils;
using Microsoft.Win32;
using Newtonsoft.Json;
using MessageBox = System.Windows.MessageBox;
using System.Collections.Generic;
using Timer = System.Timers.Timer;

namespace TorviLor.ViewModel
{
    /// <summary>
    /// A named pair of glow color and circle brush; a new ColorSet defaults to the blue values.
    /// </summary>
    class ColorSet
    {
        private static readonly Color Blue = Color.FromRgb(0, 60, 255);

        /// <summary>
        /// The gradient runs from a light cyan centre at stop 0 to the outer blue at stop 1.
        /// </summary>
        private static readonly Brush BlueBrush = new RadialGradientBrush(new GradientStopCollection()
        {
            new GradientStop(Color.FromRgb(100, 255, 255), 0),
            new GradientStop(Color.FromRgb(0, 90, 255), 1),
        });

        private static readonly Color Red = Color.FromRgb(255, 0, 0);

        private static readonly Brush RedBrush = new RadialGradientBrush(new GradientStopCollection()
        {
            new GradientStop(Color.FromRgb(255, 201, 0), 0),
            new GradientStop(Color.FromRgb(255, 0, 0), 1),
        });

        public string Name { get; set; } = "Blue";
        public Color GlowColor { get; set; } = Blue;
        public Brush CircleBrush { get; set; } = BlueBrush;

        /// <summary>
        /// Shared static list: every OverlayViewModel gets this same instance through ColorSetList,
        /// and indices into it select presets.
        /// </summary>
        public static List<ColorSet> List = new List<ColorSet>
        {
            new ColorSet
            {
                Name = "Blue",
                CircleBrush = BlueBrush,
                GlowColor = Blue,
            }, 
            new ColorSet
            {
                Name = "Red",
                CircleBrush = RedBrush,
                GlowColor = Red,
            }
        };
    }

    class OverlayViewModel : PropertyChangedBase
    {
        public List<ColorSet> ColorSetList { get; set; } = ColorSet.List;
        public ColorSet SelectedColorSet { get; set; }
        public int SelectedColorSetIndex { get; set; }
        public RelayCommand ChangeColorCommand { get; set; }

        /// <summary>
        /// Starts at 0.01. The setter raises a change on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        private double _opacity = 0.01;
        public double Opacity
        {
            get { return _opacity; }
            set
            {
                _opacity = value;
                OnPropertyChanged(nameof(Opacity));
            }
        }

        public OverlayViewModel()
        {
            // SelectedColorSetIndex is still 0 here, so the first preset, blue, is selected.
            SelectedColorSet = ColorSetList[SelectedColorSetIndex];
            ChangeColorCommand = new RelayCommand(ChangeColor);
        }

        private void ChangeColor(object obj)
        {
            try
            {
                // The parameter must be a boxed int within the list bounds. A bad value is
                // swallowed, and the old set and its index stay selected.
                var index = (int)obj;
                SelectedColorSet = ColorSetList[index];
                SelectedColorSetIndex = index;
                OnPropertyChanged(nameof(SelectedColorSetIndex));
                OnPropertyChanged(nameof(SelectedColorSet));
            }
            catch (Exception e)
            {
            }
        }
    }
}
