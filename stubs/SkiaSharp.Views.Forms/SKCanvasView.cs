// Stand-in for SkiaSharp.Views.Forms' SKCanvasView: InvalidateSurface draws on a SkiaSharp surface
// of the view's size and raises PaintSurface.
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }

    public class SKCanvasView : Xamarin.Forms.View
    {
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        /// <summary>
        /// Paints at once on a fresh surface here, whereas SkiaSharp's view only queues a later
        /// redraw.
        /// </summary>
        public void InvalidateSurface()
        {
            int width = (int)Math.Max(1, Width > 0 ? Width : WidthRequest);
            int height = (int)Math.Max(1, Height > 0 ? Height : HeightRequest);
            var info = new SKImageInfo(width, height);
            using (var surface = SKSurface.Create(info))
            {
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
            }
        }
    }
}
