/*
 * Registered with DependencyService through the assembly attribute. Both alerts show a toast on
 * the application context and differ only in duration.
 */
using Android.Widget;

[assembly: Xamarin.Forms.Dependency(typeof(JalmeRix.Droid.Other.Message))]
namespace JalmeRix.Droid.Other
{
    /// <summary>
    /// Short and long alerts as Android toasts.
    /// </summary>
    public class Message : JalmeRix.Util.IMessage
    {
        public void ShortAlert(string message)
        {
            Toast.MakeText(global::Android.App.Application.Context, message, ToastLength.Short).Show();
        }

        public void LongAlert(string message)
        {
            Toast.MakeText(global::Android.App.Application.Context, message, ToastLength.Long).Show();
        }
    }
}
