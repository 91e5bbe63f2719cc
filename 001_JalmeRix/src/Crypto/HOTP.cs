using System.Security.Cryptography;

namespace JalmeRix.Crypto
{
    /// <summary>
    /// HMAC-based one-time password as RFC 4226 defines it.
    /// </summary>
    public class HOTP
    {
        private static readonly int[] DoubleDigits = { 0, 2, 4, 6, 8, 1, 3, 5, 7, 9 };

        /// <summary>
        /// Luhn checksum digit of the lowest <paramref name="digits"/> digits of num.
        /// </summary>
        public static int CalcChecksum(long num, int digits)
        {
            bool doubleDigit = true;
            int total = 0;
            while (0 < digits--)
            {
                int digit = (int)(num % 10);
                num /= 10;
                if (doubleDigit)
                {
                    digit = DoubleDigits[digit];
                }
                total += digit;
                doubleDigit = !doubleDigit;
            }
            int result = total % 10;
            return result > 0 ? 10 - result : result;
        }

        /// <summary>
        /// The offset is dynamic unless 0 &lt;= truncationOffset &lt; hash length - 4.
        /// </summary>
        public string GenerateOTP(byte[] secret, long movingFactor, int codeDigits, bool addChecksum, int truncationOffset)
        {
            int digits = addChecksum ? codeDigits + 1 : codeDigits;
            byte[] text = new byte[8];
            for (int i = text.Length - 1; i >= 0; i--)
            {
                text[i] = (byte)(movingFactor & 0xff);
                movingFactor >>= 8;
            }

            byte[] hash;
            using (var hmac = new HMACSHA1(secret))
            {
                hash = hmac.ComputeHash(text);
            }

            int offset = hash[hash.Length - 1] & 0xf;
            if (0 <= truncationOffset && truncationOffset < hash.Length - 4)
            {
                offset = truncationOffset;
            }
            long binary = ((hash[offset] & 0x7f) << 24) | ((hash[offset + 1] & 0xff) << 16)
                | ((hash[offset + 2] & 0xff) << 8) | (hash[offset + 3] & 0xff);

            long power = 1;
            for (int i = 0; i < codeDigits; i++)
            {
                power *= 10;
            }
            long otp = binary % power;
            if (addChecksum)
            {
                otp = otp * 10 + CalcChecksum(otp, codeDigits);
            }
            return otp.ToString().PadLeft(digits, '0');
        }
    }

    /// <summary>
    /// TOTP steps: RFC 6238's T0 (the Unix epoch) counted in steps from 0001-01-01, and X.
    /// </summary>
    public class TimeBasedOathSettings
    {
        public int SecondsPerTimestep { get; set; } = 30;

        public long EpochTimestep { get; set; } = 62135596800L / 30;
    }
}
