using Android.App;

namespace JalmeRix.Droid.Other
{
    public class Close : JalmeRix.Util.ICloseApplication
    {
        /// <summary>
        /// Finishes the main activity and every activity below it in the same task.
        /// </summary>
        public void CloseApplication()
        {
            (MainActivity.Instance as Activity).FinishAffinity();
        }
    }
}
