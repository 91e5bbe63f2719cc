/*
 * Ends the app by finishing the main activity and every activity below it with the same affinity.
 */
using Android.App;

[assembly: Xamarin.Forms.Dependency(typeof(JalmeRix.Droid.Other.Close))]
namespace JalmeRix.Droid.Other
{
    public class Close : JalmeRix.Util.ICloseApplication
    {
        public void CloseApplication()
        {
            MainActivity.Instance.FinishAffinity();
        }
    }
}
