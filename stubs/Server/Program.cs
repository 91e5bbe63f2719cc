// The sign-in server's console: starts the stand-in with the users file given (or the sample),
// then takes typed lines:
//   request USER MESSAGE [KEY=VALUE ...]   a log-in request waiting for the user
//   uri USER                               print the user's pspush:// login URI
//   qr USER FILE.png                       write that URI as a QR picture
//   quit
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Server
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "server.sample.json");
            await using var server = await SignInServer.StartAsync(ServerSettings.Load(file));
            Console.WriteLine($"Login URL: {server.LoginUrl}");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (words.FirstOrDefault())
                    {
                        case "request":
                            var properties = words.Skip(2).Where(w => w.Contains('=')).Select(w => w.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv[1]);
                            server.CreateRequest(words[1], string.Join(" ", words.Skip(2).Where(w => !w.Contains('='))), properties);
                            break;
                        case "uri":
                            Console.WriteLine(server.LoginUri(words[1]));
                            break;
                        case "qr":
                            SignInServer.WriteQr(server.LoginUri(words[1]), words[2]);
                            Console.WriteLine($"Wrote {words[2]}");
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("! " + e.Message);
                }
            }
            return 0;
        }
    }
}
