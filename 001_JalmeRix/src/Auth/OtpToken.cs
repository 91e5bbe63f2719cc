/*
 * Holds the display state of one one-time-password entry and raises change notifications so bound
 * views refresh when its title, code or time changes. Both constructors start with a dashed
 * placeholder code. AllowNewOtp throttles code refreshes, and Default resets the code to dashes
 * sized to the configured digit count.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JalmeRix.Auth
{
    public class OtpToken : INotifyPropertyChanged
    {
        private string _otp;
        private int _time;
        private long _expire;
        private string _title;

        public OtpToken()
        {
            Type = OathType.HOTP;
            Otp = "--------";
        }

        public OtpToken(string title, string secret, OathType type)
        {
            Type = type;
            Title = title;
            OathSettings = new OATHSettings(secret, Type);
            Otp = "--------";
        }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public string Otp
        {
            get { return _otp; }
            set
            {
                // Splits the code with a space at half its length, so "------" becomes "--- ---"
                // and a 7-character code splits 3 and 4.
                _otp = value.Insert(value.Length / 2, " ");
                OnPropertyChanged("Otp");
            }
        }

        public OathType Type { get; set; }

        public OATHSettings OathSettings { get; set; }

        public int Time
        {
            get { return _time; }
            set
            {
                _time = value;
                OnPropertyChanged("Time");
            }
        }

        /// <summary>
        /// The first call stores the current time and returns true. Later calls return true only
        /// once that stored time has passed, and then move it five seconds ahead.
        /// </summary>
        public bool AllowNewOtp
        {
            get
            {
                long now = DateTime.UtcNow.Ticks;
                if (_expire == 0)
                {
                    _expire = now;
                    return true;
                }

                if (_expire < now)
                {
                    _expire = DateTime.UtcNow.AddSeconds(5).Ticks;
                    return true;
                }

                return false;
            }
        }

        public void Default()
        {
            // Needs OathSettings to be assigned, which the parameterless constructor does not do.
            if (OathSettings.CodeDigits == 6)
            {
                Otp = "------";
            }
            else
            {
                Otp = "--------";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the property name when none is passed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
