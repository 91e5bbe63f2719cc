// The phone's settings, read from a small "key = value" file (phone.sample.conf is the sample).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Phone
{
    public class PhoneSettings
    {
        public string DataFolder { get; set; } = Path.Combine(Path.GetTempPath(), "jalmerix-phone");
        public string Manufacturer { get; set; } = "Generic";
        public string Model { get; set; } = "Pixel 5";
        public string Name { get; set; } = "My phone";
        public string Version { get; set; } = "11";
        public int Sdk { get; set; } = 30;
        public string AndroidId { get; set; } = "9774d56d682e549c";
        public bool SecureLock { get; set; } = true;
        public bool LockPattern { get; set; }
        public bool FingerprintHardware { get; set; } = true;
        public bool FingerprintEnrolled { get; set; } = true;
        public double[] Location { get; set; } = { 52.3702, 4.8952 };
        public bool LocationMock { get; set; }
        public bool LocationOff { get; set; }
        public List<string> Granted { get; set; } = new List<string>();
        public string FirebaseToken { get; set; }
        public Dictionary<string, object> Mdm { get; set; }

        public static PhoneSettings Load(string file)
        {
            var settings = new PhoneSettings();
            string folder = Path.GetDirectoryName(Path.GetFullPath(file));
            foreach (var raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "data": settings.DataFolder = Path.Combine(folder, value); break;
                    case "manufacturer": settings.Manufacturer = value; break;
                    case "model": settings.Model = value; break;
                    case "name": settings.Name = value; break;
                    case "version": settings.Version = value; break;
                    case "sdk": settings.Sdk = int.Parse(value); break;
                    case "android_id": settings.AndroidId = value; break;
                    case "secure_lock": settings.SecureLock = bool.Parse(value); break;
                    case "lock_pattern": settings.LockPattern = bool.Parse(value); break;
                    case "fingerprint_hardware": settings.FingerprintHardware = bool.Parse(value); break;
                    case "fingerprint_enrolled": settings.FingerprintEnrolled = bool.Parse(value); break;
                    case "location": settings.Location = value.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray(); break;
                    case "location_mock": settings.LocationMock = bool.Parse(value); break;
                    case "location_off": settings.LocationOff = bool.Parse(value); break;
                    case "granted": settings.Granted = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(); break;
                    case "firebase_token": settings.FirebaseToken = value; break;
                    default:
                        if (key.StartsWith("mdm."))
                        {
                            settings.Mdm ??= new Dictionary<string, object>();
                            settings.Mdm[key.Substring(4)] = value;
                        }
                        break;
                }
            }
            return settings;
        }
    }
}
