// Plain stand-in of the sign-in server. The login URL takes the app's commands (JSON
// AuthenticationRequest for version > 3, form posts below) and checks each one-time password for
// real with the app's own HOTP; enrollment walks the steps that EnrollPage shows and ends with a
// pspush:// login URI. Users, seeds and settings come from a JSON file (server.sample.json).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using JalmeRix.Auth;
using JalmeRix.Config;
using JalmeRix.Crypto;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Server
{
    public class User
    {
        public string Username { get; set; }
        /// <summary>Base32 secret.</summary>
        public string Seed { get; set; }
        /// <summary>The last counter accepted.</summary>
        public long Counter { get; set; }
        /// <summary>Null for a user who has not set one yet.</summary>
        public string Password { get; set; }
        public string Mobile { get; set; }
        public Discover Settings { get; set; }
        public string DeviceToken { get; set; }
    }

    public class ServerSettings
    {
        public int Version { get; set; } = 4;
        public string Domain { get; set; } = "jalmerix.test";
        public int LoginPort { get; set; } = 5080;
        public int EnrollmentPort { get; set; } = 443;
        public string Certificate { get; set; }
        public string CertificateKey { get; set; }
        public List<User> Users { get; set; } = new List<User>();

        public static ServerSettings Load(string file)
        {
            var settings = JsonConvert.DeserializeObject<ServerSettings>(File.ReadAllText(file));
            string folder = Path.GetDirectoryName(Path.GetFullPath(file));
            settings.Certificate = Path.Combine(folder, settings.Certificate);
            settings.CertificateKey = Path.Combine(folder, settings.CertificateKey);
            return settings;
        }
    }

    /// <summary>A log-in waiting for the user's answer.</summary>
    public class LoginRequest
    {
        public string Username { get; set; }
        public string State { get; set; }
        public string Message { get; set; }
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>What the log-in page on the other side sees: YES or NO for a state.</summary>
    public class Answer
    {
        public string Username { get; set; }
        public string State { get; set; }
        public string Command { get; set; }
        public double[] Location { get; set; }
    }

    public class SignInServer : IAsyncDisposable
    {
        // Event codes: an invalid one-time password, and the accepted ones the app saves its
        // counter on.
        public const int InvalidOtp = 9475, Accepted = 9472, NothingWaiting = 9489, RequestWaiting = 9491;
        public const int KnownUser = 8456, NewPasswordStep = 9492, ConfirmPasswordStep = 9493;
        private const int Window = 20;

        private readonly ServerSettings settings;
        private WebApplication web;
        private readonly ConcurrentDictionary<string, Enrollment> enrollments = new ConcurrentDictionary<string, Enrollment>();

        public List<LoginRequest> Pending { get; } = new List<LoginRequest>();
        public List<Answer> Answers { get; } = new List<Answer>();
        public string LoginUrl { get; private set; }
        public Action<string> Print { get; set; } = Console.WriteLine;

        private SignInServer(ServerSettings settings) => this.settings = settings;

        public User this[string username] => settings.Users.First(u => u.Username == username);

        public static async Task<SignInServer> StartAsync(ServerSettings settings)
        {
            var server = new SignInServer(settings);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(IPAddress.Loopback, settings.LoginPort);
                if (File.Exists(settings.Certificate))
                {
                    var certificate = X509Certificate2.CreateFromPemFile(settings.Certificate, settings.CertificateKey);
                    kestrel.Listen(IPAddress.Loopback, settings.EnrollmentPort, listen => listen.UseHttps(certificate));
                }
            });
            server.web = builder.Build();
            server.web.MapPost("/login", (Func<HttpContext, Task<string>>)server.Login);
            server.web.MapPost("/enrollment/", (Func<HttpContext, Task<string>>)server.Enroll);
            server.web.MapPost("/requests", async (HttpContext context) =>
            {
                var request = JsonConvert.DeserializeObject<LoginRequest>(await new StreamReader(context.Request.Body).ReadToEndAsync());
                return server.CreateRequest(request.Username, request.Message, request.Properties).State;
            });
            await server.web.StartAsync();
            var address = server.web.Urls.First(u => u.StartsWith("http://"));
            server.LoginUrl = address + "/login";
            foreach (var user in settings.Users) user.Settings.Url = server.LoginUrl;
            return server;
        }

        public async ValueTask DisposeAsync() => await web.DisposeAsync();

        public LoginRequest CreateRequest(string username, string message, Dictionary<string, string> properties = null)
        {
            var request = new LoginRequest { Username = username, Message = message, State = Guid.NewGuid().ToString("N"), Properties = properties ?? new Dictionary<string, string>() };
            lock (Pending) Pending.Add(request);
            Print($"Login request {request.State} for {username}: {message}");
            return request;
        }

        // Login URL

        private async Task<string> Login(HttpContext context)
        {
            string username, password, command, state, token = null;
            double[] location = null;
            if (context.Request.HasJsonContentType())
            {
                var request = JsonConvert.DeserializeObject<AuthenticationRequest>(await new StreamReader(context.Request.Body).ReadToEndAsync());
                username = request.Username;
                password = request.Password;
                command = request.Method;
                state = request.SessionId;
                var properties = (request.Properties ?? new AuthenticationProperty[0]).ToDictionary(p => p.Key, p => p.Value);
                if (properties.TryGetValue("devicetoken", out var bytes)) token = Encoding.UTF8.GetString(bytes);
                if (properties.TryGetValue("latitude", out var lat) && properties.TryGetValue("longitude", out var lon))
                    location = new[] { BitConverter.ToDouble(lat, 0), BitConverter.ToDouble(lon, 0) };
            }
            else
            {
                var form = await context.Request.ReadFormAsync();
                username = form["username"];
                password = form["otp"];
                command = form["command"];
                state = form["state"];
                token = form["devicetoken"];
            }

            var user = settings.Users.FirstOrDefault(u => u.Username == username);
            if (user == null)
            {
                return Reply(5, 0);
            }
            if (!CheckPassword(user, password))
            {
                Print($"{command} from {username}: invalid one-time password");
                // DISCOVER answers nothing, so the app tries its next counter.
                return command == "DISCOVER" ? "" : Reply(4, InvalidOtp);
            }

            switch (command)
            {
                case "DISCOVER":
                    return JsonConvert.SerializeObject(user.Settings);
                case "CONF":
                    return JsonConvert.SerializeObject(new UserToken { CompanyName = user.Settings.CompanyName, Polling = user.Settings.Polling, Timeout = user.Settings.Timeout, About = user.Settings.About });
                case "INIT":
                    LoginRequest waiting;
                    lock (Pending) waiting = Pending.FirstOrDefault(r => r.Username == username);
                    return waiting == null
                        ? Reply(4, NothingWaiting)
                        : JsonConvert.SerializeObject(new JalmeRix.Reply { Code = 2, EventCode = RequestWaiting, State = waiting.State, Message = waiting.Message, Version = settings.Version, Properties = waiting.Properties });
                case "YES":
                case "NO":
                    lock (Pending) Pending.RemoveAll(r => r.State == state);
                    lock (Answers) Answers.Add(new Answer { Username = username, State = state, Command = command, Location = location });
                    Print($"{command} from {username} for {state}" + (location != null ? $" at {location[0]},{location[1]}" : ""));
                    return Reply(1, Accepted);
                case "PUSH":
                    user.DeviceToken = token;
                    Print($"Device token of {username}: {token}");
                    return Reply(1, Accepted);
                default:
                    return Reply(5, 0);
            }
        }

        /// <summary>The password is the HOTP of the user's seed, as many digits as it has, a little above the last counter accepted.</summary>
        private bool CheckPassword(User user, string password)
        {
            if (string.IsNullOrEmpty(password)) return false;
            byte[] secret = OATHSettings.Base32ToBytes(user.Seed);
            var hotp = new HOTP();
            lock (user)
            {
                for (long counter = user.Counter + 1; counter <= user.Counter + Window; counter++)
                {
                    if (hotp.GenerateOTP(secret, counter, password.Length, false, 16) == password)
                    {
                        user.Counter = counter;
                        return true;
                    }
                }
            }
            return false;
        }

        private string Reply(int code, int eventCode, string message = null) =>
            JsonConvert.SerializeObject(new JalmeRix.Reply { Code = code, EventCode = eventCode, Message = message, Version = settings.Version });

        // Login URI

        /// <summary>The pspush:// URI that sets an account up: user, login URL, the encrypted seed and the version.</summary>
        public string LoginUri(string username)
        {
            var user = this[username];
            byte[] block = new byte[32];
            BitConverter.GetBytes(user.Counter).CopyTo(block, 1);
            block[9] = 16;
            block[10] = 8;
            block[11] = 0;
            byte[] secret = OATHSettings.Base32ToBytes(user.Seed);
            Array.Copy(secret, 0, block, 12, Math.Min(20, secret.Length));
            string seed = Convert.ToBase64String(Crypto.Encrypt(block));
            return $"pspush://login?u={Uri.EscapeDataString(username)}&url={Uri.EscapeDataString(LoginUrl)}&s={Uri.EscapeDataString(seed)}&v={settings.Version}";
        }

        /// <summary>Writes a QR picture (PNG) of the text, for the phone's camera.</summary>
        public static void WriteQr(string text, string file)
        {
            var writer = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = new ZXing.Common.EncodingOptions { Width = 300, Height = 300, Margin = 2 } };
            var pixels = writer.Write(text);
            var info = new SkiaSharp.SKImageInfo(pixels.Width, pixels.Height, SkiaSharp.SKColorType.Bgra8888);
            using var bitmap = new SkiaSharp.SKBitmap(info);
            System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
            using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(file, data.ToArray());
        }

        // Enrollment

        private class Enrollment
        {
            public User User;
            public int Step;
            public string Code;
            public string NewPassword;
        }

        private static readonly Dictionary<string, string> Complexity = new Dictionary<string, string>
        {
            ["complexity:at least 8 characters"] = ".{8,}",
            ["complexity:a digit"] = "[0-9]",
            ["complexity:an uppercase letter"] = "[A-Z]",
        };

        private async Task<string> Enroll(HttpContext context)
        {
            var request = JsonConvert.DeserializeObject<AuthenticationRequest>(await new StreamReader(context.Request.Body).ReadToEndAsync());
            string input = request.Password ?? "";
            if (string.IsNullOrEmpty(request.SessionId) || !enrollments.TryGetValue(request.SessionId, out var session))
            {
                // The first post: the user name and the same name encrypted.
                var user = settings.Users.FirstOrDefault(u => u.Username == request.Username);
                string decrypted;
                try { decrypted = Encoding.UTF8.GetString(Crypto.Decrypt(Convert.FromBase64String(input))); }
                catch (Exception) { decrypted = null; }
                if (user == null || decrypted != request.Username)
                {
                    return EnrollReply(4, 0, null, "Unknown user.");
                }
                string id = Guid.NewGuid().ToString("N");
                enrollments[id] = new Enrollment { User = user };
                // A user with a password gives it; a new user the last digits of the mobile number.
                return EnrollReply(2, user.Password != null ? KnownUser : 0, id, null,
                    new AuthenticationProperty { Key = "et", Value = BitConverter.GetBytes(user.Password != null ? 0 : 1) });
            }

            string sessionId = request.SessionId;
            switch (session.Step)
            {
                case 0:
                    bool known = session.User.Password != null;
                    if (known ? input != session.User.Password : input.Length < 4 || !session.User.Mobile.EndsWith(input))
                    {
                        session.Step = 0;
                        return EnrollReply(4, 0, null, known ? "Wrong password." : "Wrong mobile number digits.");
                    }
                    session.Code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
                    session.Step = 1;
                    Print($"Text message to {session.User.Mobile}: your code is {session.Code}");
                    return EnrollReply(2, 0, sessionId, null);
                case 1:
                    if (input != session.Code)
                    {
                        session.Step = 0;
                        return EnrollReply(4, 0, null, "Wrong code.");
                    }
                    if (session.User.Password != null)
                    {
                        return Finish(sessionId, session);
                    }
                    session.Step = 2;
                    return EnrollReply(2, NewPasswordStep, sessionId, null,
                        Complexity.Select(c => new AuthenticationProperty { Key = c.Key, Value = Encoding.UTF8.GetBytes(c.Value) }).ToArray());
                case 2:
                    if (Complexity.Values.Any(rule => !System.Text.RegularExpressions.Regex.IsMatch(input, rule)))
                    {
                        return EnrollReply(2, NewPasswordStep, sessionId, "The password is too simple.");
                    }
                    session.NewPassword = input;
                    session.Step = 3;
                    return EnrollReply(2, ConfirmPasswordStep, sessionId, null);
                default:
                    if (input != session.NewPassword)
                    {
                        session.Step = 0;
                        return EnrollReply(4, 0, null, "The passwords do not match.");
                    }
                    session.User.Password = input;
                    return Finish(sessionId, session);
            }
        }

        private string Finish(string sessionId, Enrollment session)
        {
            enrollments.TryRemove(sessionId, out _);
            Print($"Enrolled {session.User.Username}");
            return EnrollReply(1, 0, null, null, new AuthenticationProperty { Key = "token", Value = Encoding.UTF8.GetBytes(LoginUri(session.User.Username)) });
        }

        private static string EnrollReply(int code, int eventCode, string sessionId, string message, params AuthenticationProperty[] properties) =>
            JsonConvert.SerializeObject(new AuthenticationReply { Code = code, EventCode = eventCode, SessionId = sessionId, Message = message, Properties = properties.ToList() });
    }
}
