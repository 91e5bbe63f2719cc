/*
 * Receives Firebase Cloud Messaging events. It stores the device token and re-registers for push
 * when the token changes, and it turns incoming data messages into a local notification. Messages
 * are processed only when a stored login exists. Their data fields set the notification text,
 * whether confirm and decline buttons are shown, and which app page opens next. Button taps go to
 * the broadcast receiver with the message's state string, and type "1" messages are also saved to
 * the inbox.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Firebase.Messaging;
using JalmeRix.Config;
using JalmeRix.Droid.Other;
using JalmeRix.Model;
using JalmeRix.Service;
using JalmeRix.Strings;
using JalmeRix.Util;
using System;
using System.Linq;

namespace JalmeRix.Droid
{
    [Service, IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class PsFirebaseMessagingService : FirebaseMessagingService
    {
        // The same channel id is used for the channel created on Android 8.0 and later and for the
        // builder that posts to it.
        private const string CHANNEL_ID = "brirotro_channel";

        /// <summary>
        /// Obtaining Android's Registration ID
        /// </summary>
        /// <param name="DeviceToken"></param>
        public async override void OnNewToken(string DeviceToken)
        {
            base.OnNewToken(DeviceToken);
            try
            {
                var currentToken = ConfigurationStatic.Instance.AppSettings.DeviceToken;
                // A first token or a changed one is marked as new and stored, while an unchanged
                // token leads to no action.
                if (string.IsNullOrEmpty(currentToken) || !currentToken.Equals(DeviceToken))
                {
                    ConfigurationStatic.Instance.AppSettings.IsNewToken = true;
                    ConfigurationStatic.Instance.AppSettings.DeviceToken = DeviceToken;
                    // Without a stored login the token stays marked as new. When registration does
                    // run, the flag is cleared only if registration succeeded.
                    if (ConfigurationStatic.Instance.Login.Exist)
                    {
                        var CurrentVersion = ConfigurationStatic.Instance.AppSettings.Version;
                        var Result = await Utils.RegisterPush(CurrentVersion, true);
                        PsLog.Instance.AppendLine(@$"QrScan - Register push notification result: {Result}");
                        ConfigurationStatic.Instance.AppSettings.IsNewToken = !Result;
                    }
                }
            }
            catch (Exception Ex)
            {
                // Because the method is async void, it has no caller to report to, so exceptions
                // are only logged.
                PsLog.Instance.WriteLine("OnNewToken - " + Ex.Message);
            }
        }

        /// <summary>
        /// Displaying received notification message
        /// </summary>
        /// <param name="message"></param>
        public override void OnMessageReceived(RemoteMessage message)
        {
            try
            {
                // Init
                if (!ConfigurationStatic.Instance.Login.Exist)
                {
                    // When no login is in memory it is loaded from storage. If none is stored, the
                    // message is dropped with no log entry and no notification.
                    ConfigurationStatic.Instance.Login.Load();
                    // No config, do not continue...
                    if (!ConfigurationStatic.Instance.Login.Exist)
                    {
                        return;
                    }
                }
                if (PsLog.Instance.Enabled)
                {
                    // The log target is refreshed on every message: writability is rechecked and
                    // the file path is set before anything is appended.
                    PsLog.Instance.Writeable = Storage.CanWrite();
                    PsLog.Instance.FileName = Email.GetExternalFileNamePath();
                }
                PsLog.Instance.AppendLine("Notification Received.");
                // A null message returns after the receipt is logged, without flushing the log.
                if (message == null)
                {
                    return;
                }

                // Defaults.
                string Message = message.Data.ContainsKey("message") ? message.Data["message"] : "Login attempt found, please verify.";
                string Subject = message.Data.ContainsKey("subject") ? message.Data["subject"] : "";
                string State = message.Data.ContainsKey("state") ? message.Data["state"] : "";
                string Action = message.Data.ContainsKey("action") ? message.Data["action"] : "0";
                string Type = message.Data.ContainsKey("type") ? message.Data["type"] : "0";

                // Send notification to device with username and login message.
                PsLog.Instance.AppendLine("Send local notification.");
                // The notification is sent before the page and inbox updates, so it still appears
                // if those later steps throw.
                SendNotification(Subject, Message, State, Action);

                // Default/Notification tabpage page.
                if (Type == "0")
                {
                    // Any type other than "0" or "1" leaves the current page unchanged.
                    ConfigurationStatic.Instance.AppSettings.CurrentPage = PSPage.PSLogin;
                }
                // Type "1" opens the inbox tab and stores the message, newest first, in the
                // persisted inbox.
                if (Type == "1")
                {
                    ConfigurationStatic.Instance.AppSettings.CurrentPage = PSPage.PSPush;
                    // Save Message item to Inbox.
                    PsLog.Instance.AppendLine("Save notification message to inbox.");
                    ConfigurationStatic.Instance.Messages.Insert(0, new NotificationMessage()
                    {
                        Subject = Subject,
                        Message = Message,
                        Date = DateTime.Now
                    });
                    ConfigurationStatic.Instance.Save(Config.ConfigKey.Inbox);
                }
            }
            catch (Exception Ex)
            {
                PsLog.Instance.AppendLine("OnMessageReceived - " + Ex.Message);
            }
            // This runs after the try/catch, so the log is flushed on success and after a caught
            // exception, but not on the early returns above.
            PsLog.Instance.Flush();
        }

        // Builds and posts notification id 0, so a new message replaces the previous one and the
        // receiver's Cancel(0) removes it. Tapping the body opens MainActivity, and ClearTop
        // removes any activities above it if it is already on the stack.
        private void SendNotification(string subject, string message, string state, string action)
        {
            var intent = new Intent(this, typeof(MainActivity));
            intent.AddFlags(ActivityFlags.ClearTop);
            var pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.OneShot);
            var notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
            Notification.Builder builder;
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                builder = new Notification.Builder(this);
            }
            else
            {
                builder = new Notification.Builder(this, CHANNEL_ID);
            }
            builder.SetSmallIcon(Resource.Drawable.default_ico);
            builder.SetColor(16777215); // Default add a white background to icon.
            builder.SetContentTitle(subject);
            builder.SetContentText(message);
            builder.SetAutoCancel(true); // Close notification when clicking on it. Upon click this notification will be cancelled.
            builder.SetContentIntent(pendingIntent);
            // Show confirm and decline action buttons on notification
            if (action.Equals("1"))
            {
                /* For confirm button */
                var intentYes = new Intent(this, typeof(NotificationButtonBroadcastReceiver));
                intentYes.SetAction("YES");
                intentYes.PutExtra("state", state);
                // Both button intents use request code 0 but differ by action, so Android keeps
                // them as separate pending intents. UpdateCurrent replaces the state extra of an
                // existing one with this message's state.
                var pendingIntentYes = PendingIntent.GetBroadcast(this, 0, intentYes, PendingIntentFlags.UpdateCurrent);
                Notification.Action actionYes = new Notification.Action.Builder(Resource.Drawable.success_icon, PsStrings.ButtonTextConfirm, pendingIntentYes).Build();
                builder.AddAction(actionYes);

                /* For decline button */
                var intentNo = new Intent(this, typeof(NotificationButtonBroadcastReceiver));
                intentNo.SetAction("NO");
                intentNo.PutExtra("state", state);
                var pendingIntentNo = PendingIntent.GetBroadcast(this, 0, intentNo, PendingIntentFlags.UpdateCurrent);
                Notification.Action actionNo = new Notification.Action.Builder(Resource.Drawable.error_icon, PsStrings.ButtonTextDecline, pendingIntentNo).Build();
                builder.AddAction(actionNo);
            }
            // Hide the notification on the lock screen unless allowed.
            if (!string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.Username) && !ConfigurationStatic.Instance.Login.ShowNotificationOnLockScreen)
            {
                // Secret hides the notification on the lock screen when a username is set and
                // showing is not allowed. Otherwise Private shows it with its content hidden on a
                // secure lock screen.
                builder.SetVisibility(NotificationVisibility.Secret);
            }
            else
            {
                builder.SetVisibility(NotificationVisibility.Private);
            }
            // Before Android 8.0, priority, sound and vibration defaults are set on the builder.
            // From 8.0 on, they come from the channel instead.
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                builder.SetPriority((int)NotificationPriority.Max);
                builder.SetDefaults(NotificationDefaults.All);
                builder.SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification));
            }
            else
            {
                var importance = NotificationImportance.Max;
                string CHANNEL_NAME = PsStrings.ChannelName;
                NotificationChannel notificationChannel = new NotificationChannel(CHANNEL_ID, CHANNEL_NAME, importance);
                notificationChannel.EnableVibration(true);
                notificationChannel.EnableLights(true);
                notificationChannel.SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification), Notification.AudioAttributesDefault);
                // This is called for every notification. When the id already exists, Android keeps
                // the channel's existing user-adjustable settings, such as sound and importance.
                notificationManager.CreateNotificationChannel(notificationChannel);
            }
            notificationManager.Notify(0, builder.Build());
        }
    }
}
