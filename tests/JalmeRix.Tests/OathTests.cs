/*
 * Checks one-time code generation against the HOTP and TOTP test values from RFC 4226 and RFC
 * 6238, the byte layout of an encrypted login seed, and the parsing of otpauth QR texts. The
 * secret is the ASCII text those test values use. The Settings helper starts the counter at -1, so
 * the first HOTP code comes from counter 0.
 */
using System;
using System.Linq;
using System.Text;
using JalmeRix.Auth;
using JalmeRix.Util;
using Xunit;

namespace JalmeRix.Tests
{
    public class OathTests
    {
        static readonly byte[] RfcSecret = Encoding.ASCII.GetBytes("12345678901234567890");

        static OATHSettings Settings(int digits) => new OATHSettings { Secret = RfcSecret, CodeDigits = digits, Counter = -1 };

        [Fact]
        public void HotpGivesRfc4226VectorsAndMovesTheCounterForward()
        {
            var settings = Settings(6);
            var codes = Enumerable.Range(0, 10).Select(_ => OATHUtilities.CalculateOATH(settings)).ToArray();
            Assert.Equal(new[] { "755224", "287082", "359152", "969429", "338314", "254676", "287922", "162583", "399871", "520489" }, codes);
            // Ten calls starting from -1 leave the counter at 9, so each call steps it up by one
            // before computing its code.
            Assert.Equal(9, settings.Counter);

            // The ref overload keeps the counter apart from the settings: 4 goes in, the code for
            // counter 5 comes out, and 5 is left behind.
            long counter = 4;
            Assert.Equal("254676", OATHUtilities.CalculateOATH(Settings(6), ref counter));
            Assert.Equal(5, counter);
        }

        [Fact]
        public void TotpGivesRfc6238Sha1Rows()
        {
            var settings = Settings(8);
            // With the standard's 30-second steps, Unix times 59 and 1111111109 fall in steps 1
            // and 37037036, matching the SHA-1 rows at eight digits.
            Assert.Equal("94287082", OATHUtilities.CalculateTimeOATH(settings, DateTimeOffset.FromUnixTimeSeconds(59).UtcDateTime));
            Assert.Equal("07081804", OATHUtilities.CalculateTimeOATH(settings, DateTimeOffset.FromUnixTimeSeconds(1111111109).UtcDateTime));
        }

        [Fact]
        public void LoginSeedLaysOutCounterTruncationDigitsChecksumAndSecret()
        {
            // Byte 0 is left zero, bytes 1 to 8 hold counter 4242 in BitConverter's byte order,
            // byte 9 is truncation offset 3, byte 10 gives 7 digits, byte 11 is a nonzero checksum
            // flag, and bytes 12 to 31 hold the 20-byte secret. The block is then encrypted and
            // base64-encoded into a seed.
            byte[] block = new byte[32];
            BitConverter.GetBytes(4242L).CopyTo(block, 1);
            block[9] = 3;
            block[10] = 7;
            block[11] = 1;
            RfcSecret.CopyTo(block, 12);
            string seed = Convert.ToBase64String(Crypto.Crypto.Encrypt(block));

            var settings = new OATHSettings(seed, OathType.LOGIN);

            Assert.Equal(4242L, settings.Counter);
            Assert.Equal(3, settings.TruncationOffset);
            Assert.Equal(7, settings.CodeDigits);
            Assert.True(settings.AddChecksum);
            Assert.Equal(RfcSecret, settings.Secret);
            Assert.Equal(OathType.LOGIN, settings.Type);
        }

        [Fact]
        public void QrOtpReadsLabelAndHostAndRefusesMissingParts()
        {
            // The title is Acme here, which the label prefix and the issuer both give, and bob in
            // the next case, whose label has no colon and which has no issuer; the base32 secret
            // must decode to the same 20 ASCII bytes.
            var totp = QRScanner.QrOtp("otpauth://totp/Acme:bob?secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ&issuer=Acme");
            Assert.Equal("Acme", totp.Title);
            Assert.Equal(OathType.TOTP, totp.Type);
            Assert.Equal(RfcSecret, totp.OathSettings.Secret);

            var hotp = QRScanner.QrOtp("otpauth://hotp/bob?secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ&counter=0");
            Assert.Equal("bob", hotp.Title);
            Assert.Equal(OathType.HOTP, hotp.Type);

            // A missing secret or an empty label gives null rather than an exception.
            Assert.Null(QRScanner.QrOtp("otpauth://totp/Acme:bob?issuer=Acme"));
            Assert.Null(QRScanner.QrOtp("otpauth://totp/?secret=GEZDGNBVGY3TQOJQ"));
        }
    }
}
