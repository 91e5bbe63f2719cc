using System;
using System.IO;
using JalmeRix.Auth;
using JalmeRix.Config;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalmeRix.Tests
{
    /// <summary>
    /// A phone with a data folder of its own for each test.
    /// </summary>
    public abstract class PhoneTest : IDisposable
    {
        protected readonly Phone.PhoneSettings Settings = new Phone.PhoneSettings
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "jalmerix-test-" + Guid.NewGuid().ToString("N")),
        };

        protected Phone.Phone Phone { get; private set; }

        protected Phone.Phone Start() => Phone = global::Phone.Phone.Start(Settings);

        /// <summary>An account saved on the phone before the app starts, as an earlier run leaves it.</summary>
        protected void SavedAccount(Action<LoginConfiguration> edit)
        {
            Xamarin.Essentials.DeviceSettings.DataFolder = Settings.DataFolder;
            ConfigurationStatic.Reload();
            var login = ConfigurationStatic.Instance.Login;
            login.Username = "alice";
            login.Polling = 1;
            login.Timeout = 60;
            login.Exist = true;
            login.OathToken = new OATHSettings { Secret = new byte[20], Type = OathType.LOGIN };
            edit(login);
            login.Save(true);
        }

        protected void AssertShows(string text, double seconds = 10) => Assert.True(Phone.WaitFor(text, seconds), $"expected \"{text}\" on:\n{Phone.Screen()}");

        public void Dispose()
        {
            try { Directory.Delete(Settings.DataFolder, true); } catch (IOException) { }
        }
    }
}
