/*
 * Locates the log file in the app-specific external files directory and hands a file to a mail
 * app. Both path getters build the same path and return an empty string if building it throws.
 * Send wraps a path in a content URI from the app's file provider. It then starts a send intent
 * with a subject, a message and the attachment.
 */
using Android.Content;
using Android.Net;
using Java.IO;

[assembly: Xamarin.Forms.Dependency(typeof(JalmeRix.Droid.Other.Email))]
namespace JalmeRix.Droid.Other
{
    public class Email : JalmeRix.Util.IEmail
    {
        public static string GetExternalFileNamePath()
        {
            try
            {
                // Only the path is built here; the file itself is not created or checked for
                // existence.
                File file = new File(global::Android.App.Application.Context.GetExternalFilesDir(null), "log.txt");
                return file.AbsolutePath;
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
                File file = new File(global::Android.App.Application.Context.GetExternalFilesDir(null), "log.txt");
                return file.AbsolutePath;
            }
            catch (System.Exception)
            {
            }
            return "";
        }

        public void Send(string filename)
        {
            File f = new File(filename);
            // The file stays private; the mail app reads it through the provider's content URI,
            // with the read grant below.
            var contentUri = AndroidX.Core.Content.FileProvider.GetUriForFile(MainActivity.Instance, MainActivity.Instance.PackageName + ".fileprovider", f);
            Intent emailIntent = new Intent(Intent.ActionSend);
            // Without this grant the receiving app could not open the content URI.
            emailIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
            emailIntent.PutExtra(Intent.ExtraSubject, Strings.PsStrings.MailSubject);
            emailIntent.PutExtra(Intent.ExtraText, Strings.PsStrings.MailMessage);
            emailIntent.PutExtra(Intent.ExtraStream, contentUri);
            // The message/rfc822 type steers the send chooser toward email apps.
            emailIntent.SetType("message/rfc822");
            MainActivity.Instance.StartActivity(emailIntent);
        }
    }
}
