/*
 * Satisfies the icon badge interface on Android with a method that ignores the number.
 */
using Android.Content;

[assembly: Xamarin.Forms.Dependency(typeof(JalmeRix.Droid.Other.IconBadge))]
namespace JalmeRix.Droid.Other
{
    public class IconBadge : JalmeRix.Util.IIconBadge
    {
        public void SetIconBadgeNumber(int nr)
        {
        }
    }
}
