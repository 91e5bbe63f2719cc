/*
 * Draws a ring whose arc shrinks as the current 30-second step runs out. Setting Time invalidates
 * the surface, so each new value repaints through OnPaint.
 */
using JalmeRix.Util;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace JalmeRix.View
{
    /// <summary>
    /// Countdown ring of a TOTP code's 30-second step. Time is milliseconds into the minute; -1
    /// (a token with no countdown) draws nothing.
    /// </summary>
    public class SkiaView : SKCanvasView
    {
        public static readonly BindableProperty TimeProperty = BindableProperty.Create(
            nameof(Time), typeof(int), typeof(SkiaView), -1,
            propertyChanged: (bindable, oldValue, newValue) => ((SkiaView)bindable).InvalidateSurface());

        public SkiaView()
        {
            WidthRequest = 40;
            HeightRequest = 40;
            PaintSurface += OnPaint;
        }

        public int Time
        {
            get => (int)GetValue(TimeProperty);
            set => SetValue(TimeProperty, value);
        }

        private void OnPaint(object sender, SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;
            canvas.Clear();
            if (Time < 0)
            {
                return;
            }

            float size = System.Math.Min(e.Info.Width, e.Info.Height);
            float stroke = size / 8;
            // The stroke is an eighth of the shorter side, and the arc's box is inset by one
            // stroke width on every side.
            var rect = new SKRect(stroke, stroke, size - stroke, size - stroke);
            // left is the sweep still to run, in degrees. For Time 45000, 45000 % 30000 is 15000
            // and 15000 ms remain, giving 180 degrees. Time 0 gives a full 360.
            float left = 360f * (30000 - Time % 30000) / 30000;
            using (var paint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = stroke, IsAntialias = true, Color = SKColor.Parse(PSColor.Blue.ToHex()) })
            {
                // -90 starts the arc at the top; a positive sweep runs clockwise on Skia's y-down
                // canvas.
                canvas.DrawArc(rect, -90, left, false, paint);
            }
        }
    }
}
