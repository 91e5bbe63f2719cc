/*
 * Small per-platform contracts that the shared code calls: storage writability, mailing a file,
 * the icon badge count, closing the app, build and device details, toasts, opening settings and
 * the lock-screen notification setting, the server base URL, and device-management setup.
 */
namespace JalmeRix.Util
{
    // Platform services that the heads implement and register with DependencyService.

    public interface IStorage
    {
        bool IsWriteable();
    }

    public interface IEmail
    {
        string GetFileNamePath();

        void Send(string filename);
    }

    public interface IIconBadge
    {
        void SetIconBadgeNumber(int nr);
    }

    public interface ICloseApplication
    {
        void CloseApplication();
    }

    public interface IInfo
    {
        string BuildNumber();

        string DeviceID();

        string Version();
    }

    public interface IMessage
    {
        void ShortAlert(string message);

        void LongAlert(string message);
    }

    public interface ISettings
    {
        void OpenSettings();

        bool ShowNotificationOnLockScreen();
    }

    public interface IBaseUrl
    {
        string Get();
    }

    public interface IMDMHandler
    {
        bool MDMSetup();
    }
}
