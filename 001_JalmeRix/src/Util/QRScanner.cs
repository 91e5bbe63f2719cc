/*
 * Turns camera-scanned QR codes into authenticator tokens or a login. ScanQR returns the decoded
 * text. QrOtp parses an OTP URI into a token. QrLogin writes the query's login fields into the
 * shared ConfigurationStatic before contacting the server, then fetches configuration and
 * registers push. On failure it removes the new login, and Restore saves the earlier one back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using JalmeRix.Auth;
using JalmeRix.Config;
using JalmeRix.Service;
using ZXing;
using ZXing.Mobile;

namespace JalmeRix.Util
{
    public static class QRScanner
    {
        /// <summary>
        /// Only QR codes are accepted; the text is returned, or an empty string when the scanner
        /// gives no result or throws.
        /// </summary>
        public static async Task<String> ScanQR(String msg = "")
        {
            try
            {
                var options = new MobileBarcodeScanningOptions() {
                    PossibleFormats = new List<BarcodeFormat>() { BarcodeFormat.QR_CODE },
                    AutoRotate = false,
                };
                MobileBarcodeScanner scanner = new MobileBarcodeScanner { TopText = msg };
                var result = await scanner.Scan(options);
                if (result != null)
                {
                    return result.Text;
                }
            }
            catch (Exception ex)
            {
                PsLog.Instance.WriteLine("QRScanner - ScanQR - " + ex.Message);
            }

            return "";
        }

        /// <summary>
        /// Returns null when the URI has no query, lacks a label, secret or host, or cannot be
        /// parsed.
        /// </summary>
        public static OtpToken QrOtp(String qr)
        {
            try
            {
                var url = new Uri(qr);
                var queries = HttpUtility.ParseQueryString(url.Query);
                if (queries.Count == 0)
                {
                    return null;
                }

                var path = WebUtility.UrlDecode(url.AbsolutePath);
                // The label runs from after the leading slash to the first colon: '/Issuer:alice'
                // gives IndexOf 7, dPoint 6, label 'Issuer'. With no colon dPoint is -2, so the
                // whole path after the slash is used.
                var dPoint = path.IndexOf(":") - 1;
                var label = dPoint > 1 && path.Length > dPoint ? path.Substring(1, dPoint) : path.Substring(1);
                
                if (String.IsNullOrEmpty(label) || String.IsNullOrEmpty(queries.Get("secret")) || String.IsNullOrEmpty(url.DnsSafeHost))
                {
                    return null;
                }
                
                // A host of 'totp' in any letter case gives TOTP; every other host gives HOTP.
                return new OtpToken(label, queries.Get("secret"), url.DnsSafeHost.Equals("totp", StringComparison.OrdinalIgnoreCase) ? OathType.TOTP : OathType.HOTP);
            }
            catch (Exception ex)
            {
                PsLog.Instance.AppendLine("QRScanner - QrOtp - " + ex.Message);
            }

            return null;
        }

        public static async Task<Boolean> QrLogin(String qr)
        {
            var url = new Uri(qr);
            var queries = HttpUtility.ParseQueryString(url.Query);
            // Fewer than four query parameters is not treated as a login code; the ones read later
            // are u, url, s, v and a.
            if(queries.Count < 4)
            {
                return false;
            }

            return await QrLogin(queries);
        }

        public static async Task<Boolean> QrLogin(System.Collections.Specialized.NameValueCollection queries)
        {
            // Keeps the login and version from before this scan so Restore can put them back.
            var previous = ConfigurationStatic.Instance.Login;
            var previousVersion = ConfigurationStatic.Instance.AppSettings.Version;
            try
            {
                // Replaces the stored login before the server has confirmed it. Every failure path
                // below calls RemoveAll to undo this and puts an existing earlier login back.
                ConfigurationStatic.Instance.Login = new LoginConfiguration()
                {
                    Username = queries.Get("u"),
                    Url = queries.Get("url"),
                    OathToken = new OATHSettings(queries.Get("s"), OathType.LOGIN),
                };

                // With no 'v' the version stays 0 and the stored version is untouched; an
                // unparsable 'v' such as 'abc' makes TryParse yield 0, which is stored.
                var version = 0;
                if(!String.IsNullOrEmpty(queries.Get("v")))
                {
                    Int32.TryParse(queries.Get("v"), out version);
                    ConfigurationStatic.Instance.AppSettings.Version = version;
                }

                PsLog.Instance.AppendLine($"QrScan - Username: {ConfigurationStatic.Instance.Login.Username}, Url: {ConfigurationStatic.Instance.Login.Url}, Version: {version}");

                var auth = queries.Get("a");
                if (!String.IsNullOrEmpty(auth))
                {
                    var otp = QrOtp(auth);
                    // The embedded OTP URI is added only if no stored authenticator has the same
                    // secret, so scanning one code twice adds a single token.
                    if (otp != null && !ConfigurationStatic.Instance.Authenticators.Any(x => x.OathSettings.Secret.SequenceEqual(otp.OathSettings.Secret)))
                    {
                        ConfigurationStatic.Instance.Authenticators.Add(otp);
                        ConfigurationStatic.Instance.Save(ConfigKey.Authenticator);
                    }
                }

                var getConfig = await Utils.GetConfiguration(version, true);
                PsLog.Instance.AppendLine($"QrScan - Get configuration result: {getConfig}");

                // If fetching the configuration fails or leaves no login, the new login is
                // dropped and an earlier one restored. Any token added above stays.
                if (!getConfig || !ConfigurationStatic.Instance.Login.Exist)
                {
                    ConfigurationStatic.Instance.Login.RemoveAll();
                    Restore(previous, previousVersion);
                    return false;
                }

                // Push registration failing does not fail the login; it only leaves IsNewToken
                // unchanged.
                var regPush = await Utils.RegisterPush(version, true);
                PsLog.Instance.AppendLine($"QrScan - Register push notification result: {regPush}");

                if (regPush)
                {
                    ConfigurationStatic.Instance.AppSettings.IsNewToken = false;
                }

                ConfigurationStatic.Instance.Login.Save(true);

                return true;
            }
            catch (Exception ex)
            {
                PsLog.Instance.AppendLine("QRScanner - QrLogin - " + ex.Message);
                // Same rollback as the failed-configuration path, so an exception from any step
                // puts back an existing earlier login.
                ConfigurationStatic.Instance.Login.RemoveAll();
                Restore(previous, previousVersion);
            }

            return false;
        }

        /// <summary>
        /// Saves an earlier, existing login again in full, with its version, after a failed set-up
        /// has removed the stored one.
        /// </summary>
        private static void Restore(LoginConfiguration previous, int version)
        {
            // With no earlier login nothing is saved back, and a version written from 'v' is kept.
            if (previous.Exist)
            {
                var login = new LoginConfiguration();
                login.Update(previous);
                login.Save(true);
                ConfigurationStatic.Instance.Login = login;
                ConfigurationStatic.Instance.AppSettings.Version = version;
            }
        }
    }
}
