/*
 * Handles otpauth and pspush links opened from outside the app without showing a screen of its
 * own. OnCreate sets up Xamarin.Forms, Essentials and the card view, then branches on the link
 * scheme. An otpauth link becomes an authenticator that is added to the shared configuration and
 * saved. A pspush link logs in an account, but only when none is stored yet. It then moves the
 * app's MainPage to the matching page, flushes the log and finishes itself.
 */
using System;
using JalmeRix.Auth;
using JalmeRix.Config;
using JalmeRix.Service;
using JalmeRix.Strings;
using JalmeRix.Util;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Platform.Android;
using PanCardView.Droid;
using Android.Views;
using Android.Content.PM;
using Android;
using AndroidX.Core.Content;
using Android.Widget;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Android.Runtime;

namespace JalmeRix.Droid
{
    /// <summary>
    /// Only these two schemes reach this activity, so the else branch in OnCreate handles pspush
    /// links.
    /// </summary>
    [IntentFilter(new[] { Intent.ActionView }, DataSchemes = new[] { "otpauth", "pspush" }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable })]
    [Activity(Label = "Login", Theme = "@style/MyTheme.ActionMode", Icon = "@drawable/icon", ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class LinkActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Forms.Forms.Init(this, savedInstanceState);

            // Init XamEssential
            Platform.Init(this, savedInstanceState);

            // Pan Preserve 
            CardsViewRenderer.Preserve();

            var uri = Intent.Data;
            // The scheme is lowercased so that OTPAUTH or OtpAuth links take this branch as well.
            if (uri.Scheme.ToLower() == "otpauth")
            {
                PsLog.Instance.AppendLine("LinkActivity - Trigger by link otpauth://");

                var otpToken = QRScanner.QrOtp(uri.ToString());
                // A null token means the link could not be parsed, so nothing is added and only a
                // toast is shown.
                if (otpToken == null)
                {
                    PsLog.Instance.AppendLine("LinkActivity - Failed to load otp token.");
                    Toast.MakeText(Application.Context, PsStrings.AlertMessageInvalidQr, ToastLength.Short).Show();
                }
                else
                {
                    PsLog.Instance.AppendLine("LinkActivity - New otp token added " + otpToken.Title);
                    ConfigurationStatic.Instance.Authenticators.Add(otpToken);
                    // Saving straight after Add keeps the stored authenticator list in step with
                    // the one in memory.
                    ConfigurationStatic.Instance.Save(ConfigKey.Authenticator);
                    ConfigurationStatic.Instance.AppSettings.CurrentPage = PSPage.PSAuthenticator;
                    ((MainPage)Xamarin.Forms.Application.Current.MainPage).Navigate(PSPage.PSAuthenticator, true);
                }
            }
            else
            {
                PsLog.Instance.AppendLine("LinkActivity - Trigger by link pspush://");

                // Login once
                if (string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.Username))
                {
                    // The login runs on a pool thread and is waited on, so Username can be checked
                    // again on the next line once it has finished.
                    Task.Run(async () =>
                    {
                        await QRScanner.QrLogin(uri.ToString());
                    }).Wait();

                    // Success is judged only by whether QrLogin left a username in the
                    // configuration.
                    if (!string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.Username))
                    {
                        PsLog.Instance.AppendLine("LinkActivity - Login account by link accepted.");
                        ((MenuPage)((MainPage)Xamarin.Forms.Application.Current.MainPage).Flyout).UpdateMenu();

                        ConfigurationStatic.Instance.AppSettings.CurrentPage = PSPage.PSLogin;
                        ((MainPage)Xamarin.Forms.Application.Current.MainPage).Navigate(PSPage.PSLogin, true);
                    }
                    else
                    {
                        PsLog.Instance.AppendLine("LinkActivity - Login account by link failed.");
                        ((MainPage)Xamarin.Forms.Application.Current.MainPage).Navigate(PSPage.PSLogout, true);
                    }
                }
                else
                {
                    // An existing login is never overwritten; the link is dropped and the user is
                    // told why.
                    PsLog.Instance.AppendLine("LinkActivity - Old login account exist can't be replaced by new account.");
                    Toast.MakeText(Application.Context, PsStrings.AlertMessageFailedAccountExist, ToastLength.Short).Show();
                }
            }

            // Every branch ends here, so the log is written out before the activity closes itself.
            PsLog.Instance.Flush();
            Finish();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Passes the result to Xamarin.Essentials first, so its pending permission requests
            // can complete.
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
