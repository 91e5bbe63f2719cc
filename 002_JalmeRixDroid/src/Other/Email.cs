using Android.Content;
using Android.Net;
using Java.IO;

[assembly: Xamarin.Forms.Dependency(typeof(JalmeRix.Droid.Other.Email))]
namespace JalmeRix.Droid.Other
{
    public class Email : JalmeRix.Util.IEmail
    {
        /// <summary>
        /// Returns the path of log.txt in app-specific external storage, or an empty string if that
        /// lookup throws.
        /// </summary>
        public static string GetExternalFileNamePath()
        {
            try
            {
                File dir = new File(global::Android.App.Application.Context.GetExternalFilesDir(null), "log.txt");
                return dir.AbsolutePath;
            }
            catch (System.Exception)
            {
            }
            return "";
        }

        public string GetFileNamePath()
        {
            try
            {
                File dir = new File(global::Android.App.Application.Context.GetExternalFilesDir(null), "log.txt");
                return dir.AbsolutePath;
            }
            catch (System.Exception)
            {
            }
            return "";
        }

        public void Send(string filename)
        {
            File f = new File(filename);
            // Readable by all, so the mail app receiving the file URI can open it.
            f.SetReadable(true, false);
            var contentUri = Android.Net.Uri.FromFile(f);
            Intent emailIntent = new Intent(Intent.ActionSend);
            emailIntent.PutExtra(Intent.ExtraSubject, Strings.PsStrings.MailSubject);
            emailIntent.PutExtra(Intent.ExtraText, Strings.PsStrings.MailMessage);
            emailIntent.PutExtra(Intent.ExtraStream, contentUri);
            // The message/rfc822 type limits the chooser to e-mail clients.
            emailIntent.SetType("message/rfc822");
            MainActivity.Instance.StartActivity(emailIntent);
        }
    }
}
