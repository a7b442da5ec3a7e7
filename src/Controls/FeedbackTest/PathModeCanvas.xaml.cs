/*
 * Lets the user drag across a canvas to test haptic feedback on the body position set in
 * PositionType. While the left button is held, each move adds the point to the on-screen Line and,
 * at most every 5 ms, sends the point scaled to the 0–1 range to
 * FeedbackTestViewModel.Instance.Draw. Releasing the button or leaving the canvas clears the line
 * and turns the feedback off.
 */
using System;
using Bhaptics.Tact;
using TorviLor.Utils;
using TorviLor.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace TorviLor.Controls.FeedbackTest
{
    public partial class PathModeCanvas : UserControl
    {
        public static readonly DependencyProperty PositionTypeProperty =
            DependencyProperty.Register("PositionType",
                typeof(PositionType),
                typeof(PathModeCanvas),
                new PropertyMetadata(default(PositionType))
            );

        public PositionType PositionType
        {
            get { return (PositionType)GetValue(PositionTypeProperty); }
            set { SetValue(PositionTypeProperty, value); }
        }

        private long _prevTimeMillis = 0;
        private int _prevX = 0;
        private int _prevY = 0;

        public PathModeCanvas()
        {
            InitializeComponent();
            DrawingCanvas.MouseMove += (sender, args) =>
            {
                if (args.LeftButton == MouseButtonState.Pressed)
                {
                    var canvas = sender as Canvas;
                    if (canvas == null)
                    {
                        return;
                    }

                    Draw(canvas, args.GetPosition(canvas));
                }
            };
            DrawingCanvas.MouseUp += ClearCanvas;
            DrawingCanvas.MouseLeave += ClearCanvas;
        }

        private void Draw(Canvas canvas, Point currentPoint)
        {
            var currentTime = Utilities.GetCurrentMillis();
            // Example: an intensity of 50 gives a stroke of 2 + 50/5 = 12; with no view model it
            // stays 2.
            Line.StrokeThickness = 2 + ((FeedbackTestViewModel.Instance?.Intensity ?? 0) / 5d);

            var currX = (int)currentPoint.X;
            var currY = (int)currentPoint.Y;

            // The previous point is updated only when a point is sent, so this skips points that
            // match the last sent pixel.
            if (currY == _prevY && currX == _prevX)
            {
                return;
            }

            Line.Points.Add(currentPoint);

            // Points closer than 5 ms to the last send are still drawn but not sent, which limits
            // how often Draw is called.
            if (Math.Abs(currentTime - _prevTimeMillis) < 5)
            {
                return;
            }

            // Example: x = 150 on a 300-wide canvas gives 0.5, rounded to two decimals.
            var xRatio = Math.Round(currX / canvas.ActualWidth, 2);
            var yRatio = Math.Round(currY / canvas.ActualHeight, 2);

            // Clamped so that positions outside the canvas bounds still map into 0–1.
            var x = (float)Math.Max(0, Math.Min(1, xRatio));
            var y = (float)Math.Max(0, Math.Min(1, yRatio));

            FeedbackTestViewModel.Instance?.Draw(PositionType, x, y);

            _prevX = currX;
            _prevY = currY;

            _prevTimeMillis = currentTime;
        }

        private void ClearCanvas(object sender, MouseEventArgs e)
        {
            Line.Points.Clear();
            FeedbackTestViewModel.Instance?.TurnOff();
        }
    }
}
