using JalmeRix.Util;

namespace JalmeRix.Items
{
    /// <summary>
    /// Values are the PSPage ids of the pages, since MenuPage hands them on as ints.
    /// </summary>
    public enum MenuItemType
    {
        Login = PSPage.PSLogin,
        Authenticator = PSPage.PSAuthenticator,
        Notifications = PSPage.PSPush,
        Settings = PSPage.PSSetting,
        Help = PSPage.PSAbout
    }

    public class HomeMenuItem
    {
        public MenuItemType Id { get; set; }

        public string Title { get; set; }

        public string IconSource { get; set; }

        public string TextColor { get; set; }
    }
}
