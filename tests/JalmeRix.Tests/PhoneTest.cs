using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

        protected Server.SignInServer Server { get; private set; }

        /// <summary>What the server printed on its console.</summary>
        protected readonly List<string> ServerConsole = new List<string>();

        private static readonly string Root = FindRoot(AppContext.BaseDirectory);

        private static string FindRoot(string folder) => File.Exists(Path.Combine(folder, "JalmeRix.sln")) ? folder : FindRoot(Path.GetDirectoryName(folder));

        /// <summary>The sign-in server with the sample's users, on a free loopback port.</summary>
        protected Server.SignInServer StartServer()
        {
            var settings = global::Server.ServerSettings.Load(Path.Combine(Root, "stubs", "Server", "server.sample.json"));
            settings.LoginPort = 0;
            Server = global::Server.SignInServer.StartAsync(settings).Result;
            Server.Print = line => { lock (ServerConsole) ServerConsole.Add(line); };
            return Server;
        }

        /// <summary>The server's user set up on the phone before the app starts, as an earlier run leaves it.</summary>
        protected void ServerAccount(string username)
        {
            var user = Server[username];
            SavedAccount(login =>
            {
                login.Username = username;
                login.Url = Server.LoginUrl;
                login.Update(Newtonsoft.Json.JsonConvert.SerializeObject(user.Settings), true);
                login.OathToken = new OATHSettings { Secret = OATHSettings.Base32ToBytes(user.Seed), Counter = user.Counter, Type = OathType.LOGIN };
            });
            ConfigurationStatic.Instance.AppSettings.Version = 4;
        }

        /// <summary>A QR picture of the text, in the phone's data folder, for its camera.</summary>
        protected string Picture(string text)
        {
            Directory.CreateDirectory(Settings.DataFolder);
            string file = Path.Combine(Settings.DataFolder, Guid.NewGuid().ToString("N") + ".png");
            global::Server.SignInServer.WriteQr(text, file);
            return file;
        }

        protected global::Server.Answer AnswerFor(string state)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (Server.Answers)
                {
                    var answer = Server.Answers.FirstOrDefault(a => a.State == state);
                    if (answer != null) return answer;
                }
                System.Threading.Thread.Sleep(100);
            }
            return null;
        }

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
            Server?.DisposeAsync().AsTask().Wait();
            try { Directory.Delete(Settings.DataFolder, true); } catch (IOException) { }
        }
    }
}
