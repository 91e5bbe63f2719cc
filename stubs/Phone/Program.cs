// The phone's console: starts the app with the settings file given (or the sample beside it),
// prints the screen, then plays one typed line at a time and prints the screen again.
using System;
using System.IO;

namespace Phone
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "phone.sample.conf");
            var phone = Phone.Start(PhoneSettings.Load(file));
            Console.WriteLine(phone.Screen());
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.WriteLine("> " + line);
                try
                {
                    phone.Do(line);
                }
                catch (Exception e)
                {
                    Console.WriteLine("! " + e.Message);
                }
                Console.WriteLine(phone.Screen());
            }
            return 0;
        }
    }
}
