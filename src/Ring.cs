/*
 * Draws a circular progress arc. SetProgress stores the fraction, starts or removes a spin
 * animation, and requests a redraw. OnRender strokes a clockwise arc from the top in proportion to
 * the fraction. A negative fraction shows a spinning quarter arc.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ValriVio
{
    /// <summary>حلقه پیشرفت دور کاشی لوگو</summary>
    public sealed class Ring : FrameworkElement
    {
        private readonly Pen _stroke = new Pen(new SolidColorBrush(Color.FromRgb(0x3D, 0x7B, 0xFF)), 4)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };

        private readonly RotateTransform _spin = new RotateTransform();
        private double _fraction;

        public Ring()
        {
            RenderTransform = _spin;
            RenderTransformOrigin = new Point(0.5, 0.5);
            // در حالت فارسی هم ساعتگرد بچرخه
            FlowDirection = FlowDirection.LeftToRight;
        }

        /// <summary>سهم ۰ تا ۱ از بالا و ساعتگرد؛ ۱- یعنی نامعلوم و می‌چرخه</summary>
        public void SetProgress(double fraction)
        {
            _fraction = fraction;
            // A null animation removes any running spin, so a later non-negative value stops the
            // rotation.
            _spin.BeginAnimation(RotateTransform.AngleProperty, fraction < 0
                ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.2)) { RepeatBehavior = RepeatBehavior.Forever }
                : null);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Values above 1 clamp to a full circle, and zero or less draws nothing.
            double share = _fraction < 0 ? 0.25 : Math.Min(_fraction, 1);
            if (share <= 0) return;
            var c = new Point(ActualWidth / 2, ActualHeight / 2);
            // Subtracting the pen thickness keeps the stroke inside the element: 64×64 gives r =
            // 32 − 4 = 28.
            double r = Math.Min(ActualWidth, ActualHeight) / 2 - _stroke.Thickness;
            if (share >= 1)
            {
                // A full circle is drawn as an ellipse because an arc whose start and end coincide
                // would draw nothing.
                dc.DrawEllipse(null, _stroke, c, r, r);
                return;
            }
            double a = share * 2 * Math.PI;
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(new Point(c.X, c.Y - r), false, false);
                // The end point is measured clockwise from the top. With share 0.25, c = (32,32)
                // and r = 28, a = π/2 gives (60,32). The large-arc flag is set past half.
                ctx.ArcTo(new Point(c.X + r * Math.Sin(a), c.Y - r * Math.Cos(a)),
                    new Size(r, r), 0, share > 0.5, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(null, _stroke, g);
        }
    }
}
