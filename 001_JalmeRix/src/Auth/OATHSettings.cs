/*
 * Holds the parameters of a one-time-password generator (secret, moving counter, truncation
 * offset, digit count, checksum flag and kind) and turns them into codes. Settings come either
 * from the string constructor, which decodes provisioning data in one of three layouts chosen by
 * OathType, or from Load, which reads each value back from secure storage through
 * ConfigurationStatic; Save writes the same keys. OATHUtilities passes the settings to HOTP, with
 * either the next counter value or a count of time steps. Counter advances stay in memory until
 * SaveCounter stores them, and it only stores forward moves.
 */
using JalmeRix.Config;
using JalmeRix.Crypto;
using JalmeRix.Service;
using Xamarin.Essentials;
using System;
using System.Collections.Generic;
using System.Text;

namespace JalmeRix.Auth
{
    public class OATHSettings
    {
        #region save
        const string KEY_SECRET = "ps.login.secret";
        private byte[] _secret;

        const string KEY_COUNTER = "ps.login.counter";
        private long _counter = -1;

        const string KEY_TRUNCATION = "ps.login.truncation";
        private int _truncation = -1;

        const string KEY_CHECKSUM = "ps.login.checksum";
        private string _checksum = null;

        public const string KEY_CODE_DIGIT = "ps.login.codedigit";
        public int _codeDigits = -1;

        public const string KEY_OATH_TYPE = "ps.login.oathtype";
        public string _type = null;
        #endregion

        /// <summary>
        /// Defaults for a fresh token: counter 0, truncation offset 16, no checksum, 8 digits.
        /// Secret and Type stay unset, so Type reads as the enum's zero value.
        /// </summary>
        public OATHSettings()
        {
            _counter = 0;
            _truncation = 16;
            _checksum = "0";
            _codeDigits = 8;
        }

        /// <summary>
        /// Type is set first, so it survives a failure. Any later exception is logged and
        /// swallowed, and the values not yet assigned keep their field initializers (-1 or null),
        /// not the parameterless defaults.
        /// </summary>
        public OATHSettings(string data, OathType type)
        {
            try
            {
                Type = type;
                if (type == OathType.LOGIN)
                {
                    // The decrypted record is read at fixed offsets: byte 0 is skipped, bytes 1-8
                    // hold the counter in BitConverter's machine byte order, byte 9 the truncation
                    // offset, byte 10 the digit count, byte 11 the checksum flag (1 means on) and
                    // bytes 12-31 the 20-byte secret. A record shorter than 32 bytes makes the
                    // first Array.Copy throw.
                    byte[] userData = JalmeRix.Crypto.Crypto.Decrypt(Convert.FromBase64String(data));
                    byte[] secret = new byte[20];
                    byte[] counter = new byte[8];
                    Array.Copy(userData, 12, secret, 0, secret.Length);
                    Array.Copy(userData, 1, counter, 0, counter.Length);

                    Secret = secret;
                    Counter = BitConverter.ToInt64(counter, 0);
                    TruncationOffset = userData[9];
                    CodeDigits = userData[10];
                    AddChecksum = userData[11] == 1;
                }
                else if (type == OathType.BRIROTRO) // challenge (BRIROTRO)
                {
                    TruncationOffset = 16;
                    AddChecksum = false;
                    Counter = 123456789;
                    // The data length sets the digit count, so a 6-character value gives 6-digit
                    // codes.
                    CodeDigits = data.Length;
                    // The secret starts as a copy of Pad, and then the data characters overwrite
                    // its leading bytes, each char narrowed to its low 8 bits. More than 20
                    // characters throws at index 20 and leaves Secret unset.
                    byte[] secret = new byte[20];
                    for (int i = 0; i < 20; i++)
                    {
                        secret[i] = Pad[i];
                    }
                    for (int i = 0; i < data.Length; i++)
                    {
                        secret[i] = (byte)(data[i]);
                    }

                    Secret = secret;
                }
                else
                {
                    Counter = 0;
                    TruncationOffset = 16;
                    AddChecksum = false;
                    CodeDigits = 6;
                    // Any other type treats data as a Base32 secret, with fixed 6 digits and
                    // counter 0.
                    Secret = Base32ToBytes(data);
                }
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("OATHSettings - " + e.Message);
            }
        }

        /// <summary>
        /// Emits one byte per 8 input bits, so 16 characters give 10 bytes and 32 give 20. A final
        /// partial group still yields a byte: 5 characters (25 bits) give 4 bytes. Each step reads
        /// a 15-bit window made of the character holding bitIndex and the next two. Characters past
        /// the end count as zero bits.
        /// </summary>
        public static byte[] Base32ToBytes(string base32)
        {
            List<byte> output = new List<byte>();
            char[] bytes = base32.ToCharArray();
            for (int bitIndex = 0; bitIndex < base32.Length * 5; bitIndex += 8)
            {
                int dualbyte = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(bytes[bitIndex / 5]) << 10;
                if (bitIndex / 5 + 1 < bytes.Length)
                    dualbyte |= "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(bytes[bitIndex / 5 + 1]) << 5;
                if (bitIndex / 5 + 2 < bytes.Length)
                    dualbyte |= "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(bytes[bitIndex / 5 + 2]);

                // The shift is 7 minus the bit offset inside the window's first character. For
                // bitIndex 8, the window starts at character 1 with offset 3. Shifting right by 4
                // leaves input bits 8 to 15 in the low byte.
                dualbyte = (0xff & (dualbyte >> (15 - bitIndex % 5 - 8)));
                output.Add((byte)dualbyte);
            }
            return output.ToArray();
        }

        private static readonly byte[] Pad = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Missing keys come back from ConfigurationStatic.Get as "". That decodes to an empty
        /// secret, and each TryParse then writes 0. Checksum and type stay empty, so AddChecksum
        /// reads false and Type reads as the enum's zero value.
        /// </summary>
        public void Load()
        {
            string value;

            value = ConfigurationStatic.Get(KEY_SECRET);
            _secret = Convert.FromBase64String(value);

            value = ConfigurationStatic.Get(KEY_COUNTER);
            long.TryParse(value, out _counter);

            value = ConfigurationStatic.Get(KEY_TRUNCATION);
            int.TryParse(value, out _truncation);

            _checksum = ConfigurationStatic.Get(KEY_CHECKSUM);

            value = ConfigurationStatic.Get(KEY_CODE_DIGIT);
            int.TryParse(value, out _codeDigits);

            _type = ConfigurationStatic.Get(KEY_OATH_TYPE);
        }

        /// <summary>
        /// Writes all six keys. Secret must be set, since Convert.ToBase64String throws on null.
        /// </summary>
        public void Save()
        {
            ConfigurationStatic.Set(KEY_SECRET, Convert.ToBase64String(_secret));
            ConfigurationStatic.Set(KEY_COUNTER, _counter.ToString());
            ConfigurationStatic.Set(KEY_TRUNCATION, _truncation.ToString());
            ConfigurationStatic.Set(KEY_CHECKSUM, _checksum);
            ConfigurationStatic.Set(KEY_CODE_DIGIT, _codeDigits.ToString());
            ConfigurationStatic.Set(KEY_OATH_TYPE, _type);
        }

        /// <summary>
        /// Copies every setting. The secret array is shared with the other instance, not cloned.
        /// </summary>
        public void Update(OATHSettings old)
        {
            Secret = old.Secret;
            Counter = old.Counter;
            TruncationOffset = old.TruncationOffset;
            AddChecksum = old.AddChecksum;
            CodeDigits = old.CodeDigits;
            Type = old.Type;
        }

        /// <summary>
        /// Only a counter past the stored value is written, so storage never rewinds. With 41
        /// stored, SaveCounter(40) changes nothing, not even Counter in memory, and SaveCounter(42)
        /// updates both Counter and the key. A missing or unparsable stored value counts as 0.
        /// </summary>
        public void SaveCounter(long counter)
        {
            long cnt = 0;
            string value = ConfigurationStatic.Get(KEY_COUNTER);
            long.TryParse(value, out cnt);
            if (counter > cnt)
            {
                Counter = counter;
                ConfigurationStatic.Set(KEY_COUNTER, counter.ToString());
            }
        }

        /// <summary>
        /// Deletes the keys directly from SecureStorage and resets the fields to their unset
        /// markers.
        /// </summary>
        public void RemoveAll()
        {
            SecureStorage.Remove(KEY_CHECKSUM);
            _checksum = "";
            SecureStorage.Remove(KEY_CODE_DIGIT);
            _codeDigits = -1;
            SecureStorage.Remove(KEY_COUNTER);
            _counter = -1;
            SecureStorage.Remove(KEY_OATH_TYPE);
            _type = "";
            SecureStorage.Remove(KEY_SECRET);
            _secret = null;
            SecureStorage.Remove(KEY_TRUNCATION);
            _truncation = -1;
        }




        public byte[] Secret
        {
            get
            {
                return _secret;
            }
            set
            {
                _secret = value;
            }
        }
        public long Counter
        {
            get
            {
                return _counter;
            }
            set
            {
                _counter = value;
            }
        }
        public int TruncationOffset
        {
            get
            {
                return _truncation;
            }
            set
            {
                _truncation = value;
            }
        }
        public bool AddChecksum
        {
            get
            {
                return _checksum == "1";
            }
            set
            {
                _checksum = value ? "1" : "0";
            }
        }
        public int CodeDigits
        {
            get
            {
                return _codeDigits;
            }
            set
            {
                _codeDigits = value;
            }
        }
        public OathType Type
        {
            get
            {
                Enum.TryParse(_type, out OathType code);
                return code;
            }
            set
            {
                _type = value.ToString();
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Counter: {Counter}");
            sb.AppendLine($"TruncationOffset: {TruncationOffset}");
            sb.AppendLine($"AddChecksum: {AddChecksum}");
            sb.AppendLine($"CodeDigits: {CodeDigits}");
            sb.AppendLine("Type: " + Type.ToString());

            return sb.ToString();
        }
    }

    public class OATHUtilities
    {
        /// <summary>
        /// Advances settings.Counter before generating. A counter of 5 produces the code for 6 and
        /// leaves Counter at 6, which SaveCounter must store. On an exception the increment remains
        /// and "" is returned.
        /// </summary>
        public static string CalculateOATH(OATHSettings settings)
        {
            try
            {
                settings.Counter++;
                HOTP hotp = new HOTP();
                return hotp.GenerateOTP(settings.Secret, settings.Counter, settings.CodeDigits, settings.AddChecksum, settings.TruncationOffset);
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("OATHUtilities - CalculateOATH - " + e.Message);
            }
            return "";
        }

        /// <summary>
        /// Advances the caller's counter through ref instead and leaves settings.Counter untouched.
        /// </summary>
        public static string CalculateOATH(OATHSettings settings, ref long counter)
        {
            try
            {
                counter++;
                HOTP hotp = new HOTP();
                return hotp.GenerateOTP(settings.Secret, counter, settings.CodeDigits, settings.AddChecksum, settings.TruncationOffset);
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("OATHUtilities - CalculateOATH - " + e.Message);
            }
            return "";
        }

        public static string CalculateTimeOATH(OATHSettings oath, DateTime whenUtc)
        {
            try
            {
                // calculates time
                HOTP hotp = new HOTP();
                TimeBasedOathSettings settings = new TimeBasedOathSettings();
                // EpochTimestep steps of SecondsPerTimestep from 0001-01-01 reach RFC 6238's T0, the
                // Unix epoch.
                DateTime EpochStart = new DateTime(0, DateTimeKind.Utc).AddSeconds(settings.EpochTimestep * settings.SecondsPerTimestep);
                // The elapsed time is truncated to whole seconds before the integer division. With
                // a 30-second step, a time 95.7 seconds after EpochStart gives step 3, which is
                // passed as the HOTP counter.
                long nbOfSteps = (long)(whenUtc - EpochStart).TotalSeconds / settings.SecondsPerTimestep;
                return hotp.GenerateOTP(oath.Secret, nbOfSteps, oath.CodeDigits, oath.AddChecksum, oath.TruncationOffset);
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("OATHUtilities - CalculateTimeOATH - " + e.Message);
            }
            return "";
        }
    }
}
