/*
 * Replaces the renderer for every Xamarin.Forms Entry so that the native edit control gets a blue
 * background tint.
 */
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using JalmeRix.Droid.Renderers;

[assembly: ExportRenderer(typeof(Entry), typeof(PsEntryRenderer))]
namespace JalmeRix.Droid.Renderers
{
    public class PsEntryRenderer : EntryRenderer
    {
        public PsEntryRenderer(Context context) : base(context)
        {
        }

#pragma warning disable 0672
        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                // ValueOf gives one color, RGB 0, 71, 187, for every control state, so focus and
                // disabled states share the tint.
                Control.BackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(new Android.Graphics.Color(0, 71, 187));
            }
        }
    }
}
