/*
 * Draws a circular progress ring with an optional percentage label and a play triangle. SetBar
 * must run first: it stores size and thickness, builds the ring geometry and colours, then calls
 * UpdateBar. Later calls to UpdateBar reuse that geometry and only move the arc end point for a
 * new value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace garteBex
{
    public sealed partial class RoundProgressControl : UserControl
    {
        double mSize;
        double mThickness;
        bool mShowText = false;

        public RoundProgressControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Value is a percentage; anything above 100 is treated as 100.
        /// </summary>
        public void UpdateBar(double Value, bool showPlay)
        {
            if (Value > 100) Value = 100;
            ProgressText.Foreground = new SolidColorBrush(ItemInfo.prinono_ForegroundColor);

            if (mShowText)
            {
                ProgressText.Text = (Math.Round(Value)).ToString() + "%";
                ProgressText.FontSize = mSize / 3.3;
                ProgressText.Margin = new Thickness(0 - mThickness * 0.86, 0 - mThickness, 0, 0);
            }
            else
            {
                ProgressText.Visibility = System.Windows.Visibility.Hidden;
            }

            Value *= 0.01;
            // A full circle would put the arc end exactly on its start point, and an arc with
            // identical endpoints draws nothing, so 100% is drawn as 99.99%.
            if (Value == 1)
            {
                Value = 0.9999;
            }

            if (Value > 1)
            {
                Value = 0.9999;
                ThePath.Stroke = new SolidColorBrush(Colors.Red);
            }

            // Maps the fraction to an angle measured clockwise from the top, with radius
            // Size.Width. For size 30 the radius is 15, and 25% gives angle π/2, x = 15 + 15 = 30
            // and y = 15, the right-hand middle of the ring. Half or more of the circle needs the
            // large-arc flag.
            double angle = 360 * Value * Math.PI / 180;
            double x = (Math.Sin(angle) * TheSegment.Size.Width + TheSegment.Size.Width);
            double y = (Math.Cos(angle) * TheSegment.Size.Width - TheSegment.Size.Width) * -1;
            TheSegment.IsLargeArc = angle >= Math.PI;
            TheSegment.Point = new Point(x, y);

            // The triangle is rebuilt on every call, so calling with showPlay false leaves it
            // empty; its points span 70% of the size and point to the right.
            PlayIcon.Points.Clear();
            double s = mSize * 0.7;
            if (showPlay)
            {
                PlayIcon.Points.Add(new Point(s / 3, s / 6));
                PlayIcon.Points.Add(new Point(s - s / 6, s / 2));
                PlayIcon.Points.Add(new Point(s / 3, s - s / 6));
                PlayIcon.Margin = new Thickness(0 - mThickness * 1.7, 0 - mThickness * 1.7, 0, 0);
            }

        }

        public void SetBar(double Value, Color background, Color progress, Color play, double thickness = 6, double size = 30, bool showText = true, bool showPlay = false)
        {
            if (Value > 100) Value = 100;

            mSize = size;
            mThickness = thickness;

            TheGrid.Width = size + thickness;
            TheGrid.Height = size + thickness;
            TheGrid.Margin = new Thickness(thickness, thickness, 0, 0);

            TheSegment.Size = new Size(size / 2, size / 2);

            ThePath.Stroke = new SolidColorBrush(progress);
            ThePathBackground.Stroke = new SolidColorBrush(background);
            ThePathBackground.StrokeThickness = thickness;
            ThePath.StrokeThickness = thickness;

            PathOutline.StartPoint = new Point(TheSegment.Size.Width, 0);
            ArcOutline.Size = new Size(TheSegment.Size.Width, TheSegment.Size.Height);
            // The background ring ends just short of its start for the same reason the progress
            // arc stops at 99.99%.
            ArcOutline.Point = new Point(TheSegment.Size.Width - 0.05, 0);
            ThePathFigure.StartPoint = new Point(TheSegment.Size.Width, 0);

            mShowText = showText;

            PlayIcon.Fill = new SolidColorBrush(play);

            UpdateBar(Value, showPlay);
        }
    }
}
