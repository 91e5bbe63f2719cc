/*
 * Sends authenticated commands from this device to the login URL held in
 * ConfigurationStatic.Instance.Login. Each attempt carries a one-time password computed from the
 * stored OATH token and a local copy of its counter. RequestWithAuth and GetConfiguration build
 * the request in one of two forms: a JSON AuthenticationRequest whose properties come from
 * GetProperties when version is above 3, or a form-encoded dictionary from Post otherwise. Both
 * send it through Request and write the counter back with SaveCounter only on specific outcomes.
 * RegisterPush is built on RequestWithAuth and sends the push device token. Shared state is read
 * from and written to ConfigurationStatic.Instance, and progress is logged through PsLog.Instance.
 */
using Newtonsoft.Json;
using JalmeRix.Auth;
using JalmeRix.Config;
using JalmeRix.Service;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace JalmeRix.Util
{
    /// <summary>
    /// Stateless helpers; every piece of state they read or change lives in the
    /// ConfigurationStatic.Instance singleton.
    /// </summary>
    public static class Utils
    {
        #region HttpRequest
        /// <summary>
        /// Posts httpContent to url and returns the transport status with the body text. The body
        /// is "error" on any failure. Callers branch on the status and never on the body alone.
        /// </summary>
        public static async Task<(WebExceptionStatus, string)> Request(string url, HttpContent httpContent)
        {
            // Up to ten attempts, but the loop only goes round again for the lost-connection
            // message below; every other outcome returns on the first pass.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    // A new HttpClient is created for each attempt and disposed when the using
                    // block ends.
                    using (HttpClient client = new HttpClient())
                    {
                        // ServicePointManager is static, so this protocol set applies to every
                        // connection in the process, not just this client.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        using (HttpResponseMessage response = await client.PostAsync(url, httpContent))
                        {
                            // A non-2xx status throws here; that exception is not a WebException,
                            // so it lands in the general catch and yields UnknownError.
                            response.EnsureSuccessStatusCode();
                            using (HttpContent content = response.Content)
                            {
                                string responseResult = await content.ReadAsStringAsync();
                                return (WebExceptionStatus.Success, responseResult);
                            }
                        }
                    }
                }
                catch (WebException wex)
                {
                    // The WebException's own Status is passed back so callers can react to it;
                    // RequestWithAuth treats ConnectionClosed specially.
                    PsLog.Instance.WriteLine($"Request(AuthenticationRequest), Status: {wex.Status}, WebException: {wex.Message}");
                    return (wex.Status, "error");
                }
                catch (Exception e)
                {
                    PsLog.Instance.WriteLine($"Request(AuthenticationRequest) Exception: {e.Message}");
                    // Retry is decided by matching this exact message text; any other exception
                    // message ends the call with UnknownError.
                    if (e.Message.Contains("The network connection was lost."))
                    {
                        continue;
                    }
                    return (WebExceptionStatus.UnknownError, "error");
                }
            }

            // Reached only when all ten attempts failed with the lost-connection message.
            return (WebExceptionStatus.UnknownError, "error");
        }

        /// <summary>
        /// Builds the property list for the JSON protocol. APP and the command name are each sent
        /// as a key whose value is the single byte 1. The device fields are copied from
        /// ConfigurationStatic.Instance.DeviceInfo, and optional entries are appended after them.
        /// </summary>
        public static AuthenticationProperty[] GetProperties(string command, string token, string audit, Location location)
        {
            List<AuthenticationProperty> properties = new List<AuthenticationProperty>()
            {
                new AuthenticationProperty() { Key = "APP", Value = new byte[1] { 1 }},
                new AuthenticationProperty() { Key = command, Value = new byte[1] { 1 }},
                new AuthenticationProperty() { Key = "manufacturer", Value = ConfigurationStatic.Instance.DeviceInfo.Manufacturer},
                new AuthenticationProperty() { Key = "model", Value = ConfigurationStatic.Instance.DeviceInfo.Model},
                new AuthenticationProperty() { Key = "os", Value = ConfigurationStatic.Instance.DeviceInfo.Platform},
                new AuthenticationProperty() { Key = "version", Value = ConfigurationStatic.Instance.DeviceInfo.Version},
                new AuthenticationProperty() { Key = "devicename", Value = ConfigurationStatic.Instance.DeviceInfo.Name},
                new AuthenticationProperty() { Key = "idiom", Value = ConfigurationStatic.Instance.DeviceInfo.Idiom},
            };

            // Location is optional. BitConverter.GetBytes on each coordinate yields 8 bytes in the
            // machine's byte order.
            if (location != null)
            {
                PsLog.Instance.AppendLine("Add Location Property.");
                properties.Add(new AuthenticationProperty() { Key = "latitude", Value = BitConverter.GetBytes(location.Latitude) });
                properties.Add(new AuthenticationProperty() { Key = "longitude", Value = BitConverter.GetBytes(location.Longitude) });
            }

            // Token and audit are UTF-8 encoded and added only when non-empty, so empty strings
            // from callers such as GetConfiguration add nothing.
            if (!string.IsNullOrEmpty(token))
            {
                properties.Add(new AuthenticationProperty() { Key = "devicetoken", Value = System.Text.Encoding.UTF8.GetBytes(token) });
            }

            if (!string.IsNullOrEmpty(audit))
            {
                properties.Add(new AuthenticationProperty() { Key = "AuditMessage", Value = System.Text.Encoding.UTF8.GetBytes(audit) });
                // The audit text is also written to the log in clear.
                PsLog.Instance.WriteLine(audit);
            }

            return properties.ToArray();
        }

        /// <summary>
        /// Builds form fields for the older protocol, with the one-time password under "otp".
        /// Device details here come straight from Xamarin.Essentials DeviceInfo, not from the
        /// configuration copy used by GetProperties, and the name key is "userdevicename". State,
        /// token and audit are added only when non-empty.
        /// </summary>
        public static Dictionary<string, string> Post(string command, string password, string state, string token, string audit)
        {
            Dictionary<string, string> post = new Dictionary<string, string>
                    {
                        { "username", ConfigurationStatic.Instance.Login.Username },
                        { "command", command },
                        { "otp", password},

                        { "manufacturer", DeviceInfo.Manufacturer },
                        { "model", DeviceInfo.Model },
                        { "os", DeviceInfo.Platform.ToString() },
                        { "version", DeviceInfo.VersionString },
                        { "userdevicename", DeviceInfo.Name },
                    };

            if (!string.IsNullOrEmpty(state))
            {
                post.Add("state", state);
            }

            if (!string.IsNullOrEmpty(token))
            {
                post.Add("devicetoken", token);
            }

            if (!string.IsNullOrEmpty(audit))
            {
                post.Add("AuditMessage", audit);
            }

            return post;
        }

        /// <summary>
        /// Sends one command and returns the server's Reply, or a Reply with Code ERROR on any
        /// failure. It tries up to ten one-time passwords. When a reply carries event code 9475,
        /// the loop moves the counter forward and sends again. Any other reply, an ERROR code, a
        /// transport failure or an exception ends the call.
        /// </summary>
        public static async Task<Reply> RequestWithAuth(string command, string state, string token, string audit, int version, Location location = null)
        {
            // The stopwatch only feeds the elapsed-seconds figure in the log lines.
            var sw = new Stopwatch();
            sw.Start();

            try
            {
                (WebExceptionStatus status, string result) response = (WebExceptionStatus.UnknownError, "");

                // Works on a local copy; the stored counter changes only through SaveCounter
                // further down.
                long counter = ConfigurationStatic.Instance.Login.OathToken.Counter;
                string oath = "";

                for (int i = 0; i < 10; i++)
                {
                    // The counter is passed by ref, so whatever value CalculateOATH leaves in it
                    // is the one logged, incremented and possibly saved.
                    oath = OATHUtilities.CalculateOATH(ConfigurationStatic.Instance.Login.OathToken, ref counter);

                    // No password means nothing is sent; the call ends with ERROR at once.
                    if (string.IsNullOrEmpty(oath))
                    {
                        return new Reply { Code = AuthenticationReplyCode.ERROR };
                    }

                    PsLog.Instance.WriteLine($"Command: {command}, Counter: {counter}, Version: {version}");

                    // Versions 4 and up use the JSON body with the session state as SessionId; all
                    // lower versions use the form post.
                    if (version > 3)
                    {
                        AuthenticationRequest request = new AuthenticationRequest
                        {
                            Username = ConfigurationStatic.Instance.Login.Username,
                            SessionId = state,
                            Method = command,
                            Properties = GetProperties(command, token, audit, location),
                            Password = oath
                        };


                        string requestJson = JsonConvert.SerializeObject(request);

                        response = await Request(ConfigurationStatic.Instance.Login.Url,
                        new StringContent(requestJson, System.Text.Encoding.UTF8, "application/json"));

                    }
                    else
                    {
                        // Preset to a failure so that, if no post is sent, the check below still
                        // ends the call with ERROR.
                        response = (WebExceptionStatus.UnknownError, "error");
                        Dictionary<string, string> post = Post(command, oath, state, token, audit);
                        if (post != null)
                        {
                            response = await Request(ConfigurationStatic.Instance.Login.Url, new FormUrlEncodedContent(post));
                        }
                    }

                    // Any non-success transport status ends the call. Only ConnectionClosed
                    // persists the counter first; other statuses leave the stored counter as it
                    // was.
                    if (response.status != WebExceptionStatus.Success)
                    {
                        if(response.status == WebExceptionStatus.ConnectionClosed)
						{
                            PsLog.Instance.AppendLine("Connection Closed, Command: " + command + ", Save");
                            ConfigurationStatic.Instance.Login.OathToken.SaveCounter(counter);
                        }

                        sw.Stop();
                        PsLog.Instance.AppendLine($"Request Web Error, Command: {command}, {sw.Elapsed.TotalSeconds} seconds.");
                        return new Reply { Code = AuthenticationReplyCode.ERROR };
                    }

                    // A body that fails to parse throws into the catch below, which logs and
                    // returns ERROR.
                    Reply reply = JsonConvert.DeserializeObject<Reply>(response.result);

                    // A rejected request returns a fresh ERROR reply with EventCode 0, not the
                    // server's reply object.
                    if (reply.Code == AuthenticationReplyCode.ERROR)
                    {
                        sw.Stop();
                        PsLog.Instance.AppendLine($"Request Reject, Command: {command}: {sw.Elapsed.TotalSeconds} seconds.");
                        PsLog.Instance.Flush();
                        return new Reply { Code = AuthenticationReplyCode.ERROR, EventCode = 0 };
                    }

                    // Event code 9475 moves to the next counter and loops. The counter never drops
                    // below the stored one: local 5 becomes 6, and if the stored counter is 9 it
                    // jumps to 9, while a stored 4 leaves it at 6.
                    if (reply.EventCode == 9475)
                    {
                        PsLog.Instance.AppendLine("Command: " + command + ", Invalid OTP continue with next counter");
                        counter++;
                        if (ConfigurationStatic.Instance.Login.OathToken.Counter > counter)
                        {
                            counter = ConfigurationStatic.Instance.Login.OathToken.Counter;
                        }
                    }
                    else 
                    {
                        // Only event codes 9472, 9489 and 9491 save the counter. Any other
                        // non-ERROR reply is returned as received without saving it.
                        if (reply.EventCode == 9472 || reply.EventCode == 9489 || reply.EventCode == 9491)
                        {
                            PsLog.Instance.AppendLine($"Request Accept, Command: {command}, save counter. {counter}");
                            ConfigurationStatic.Instance.Login.OathToken.SaveCounter(counter);
                        }
                        sw.Stop();
                        PsLog.Instance.AppendLine($"Request Done, Command: {command}, Code: {reply.Code}, EventCode: {reply.EventCode}, {sw.Elapsed.TotalSeconds} seconds.");
                        PsLog.Instance.Flush();
                        return reply;
                    }
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                PsLog.Instance.AppendLine($"Utils - RequestWithAuth({command}) - {ex.Message}, {sw.Elapsed.TotalSeconds} seconds.");
            }

            // Also reached when all ten attempts got event code 9475.
            PsLog.Instance.Flush();

            return new Reply { Code = AuthenticationReplyCode.ERROR };
        }
        #endregion

        #region Config
        /// <summary>
        /// Fetches configuration from the server and returns true only when it was accepted.
        /// Versions above 3 send a JSON DISCOVER, version 3 a form DISCOVER, and lower versions a
        /// form CONF whose reply is applied field by field here. The same ten-try counter loop as
        /// RequestWithAuth is used.
        /// </summary>
        public static async Task<bool> GetConfiguration(int version, bool force = false)
        {
            try
            {
                long counter = ConfigurationStatic.Instance.Login.OathToken.Counter;
                string oath = "";
                (WebExceptionStatus status, string result) response;

                for (int i = 0; i < 10; i++)
                {
                    oath = OATHUtilities.CalculateOATH(ConfigurationStatic.Instance.Login.OathToken, ref counter);

                    if (string.IsNullOrEmpty(oath))
                    {
                        return false;
                    }

                    // The log line has the same shape as the one in RequestWithAuth, with DISCOVER
                    // as the command.
                    PsLog.Instance.WriteLine($"Command: {"DISCOVER"}, Counter: {counter}, Version: {version}");

                    if (version > 3)
                    {
                        AuthenticationRequest request = new AuthenticationRequest
                        {
                            Username = ConfigurationStatic.Instance.Login.Username,
                            SessionId = "",
                            Method = "DISCOVER",
                            Properties = GetProperties("DISCOVER", "", "", null),
                            Password = oath
                        };

                        string requestJson = JsonConvert.SerializeObject(request);

                        response = await Request(ConfigurationStatic.Instance.Login.Url,
                        new StringContent(requestJson, System.Text.Encoding.UTF8, "application/json"));


                        // A successful but empty body is retried with the next counter, clamped to
                        // the stored counter exactly as in RequestWithAuth.
                        if (response.status == WebExceptionStatus.Success && string.IsNullOrEmpty(response.result))
                        {
                            PsLog.Instance.AppendLine("Discover failed, try again with next counter.");
                            counter++;
                            if (ConfigurationStatic.Instance.Login.OathToken.Counter > counter)
                            {
                                counter = ConfigurationStatic.Instance.Login.OathToken.Counter;
                            }
                            continue;
                        }

                        // A body containing "EventCode" is a server reply rather than
                        // configuration data, so it counts as failure.
                        if (response.status != WebExceptionStatus.Success || string.IsNullOrEmpty(response.result) || response.result.Contains("EventCode"))
                        {
                            PsLog.Instance.AppendLine("GetConfiguration error, response does not have configuration data.");
                            PsLog.Instance.Flush();
                            return false;
                        }

                        // The counter is saved before the data is applied, so it stays advanced
                        // even if Update returns false.
                        ConfigurationStatic.Instance.Login.OathToken.SaveCounter(counter);
                        PsLog.Instance.Flush();
                        return ConfigurationStatic.Instance.Login.Update(response.result, force);
                    }
                    else if (version == 3)
                    {
                        // Version 3 sends DISCOVER in form fields; unlike the JSON branch, an
                        // empty body ends the call instead of retrying.
                        Dictionary<string, string> post = Post("DISCOVER", oath, "", "", "");
                        if (post != null)
                        {
                            response = await Request(ConfigurationStatic.Instance.Login.Url, new FormUrlEncodedContent(post));
                            if (response.status != WebExceptionStatus.Success || string.IsNullOrEmpty(response.result) || response.result.Contains("EventCode"))
                            {
                                PsLog.Instance.AppendLine("GetConfiguration error, response does not have configuration data.");
                                PsLog.Instance.Flush();
                                return false;
                            }

                            ConfigurationStatic.Instance.Login.OathToken.SaveCounter(counter);
                            PsLog.Instance.Flush();
                            return ConfigurationStatic.Instance.Login.Update(response.result, force);
                        }
                    }
                    else
                    {
                        // Versions below 3 ask with CONF and read a UserToken instead of passing
                        // the body to Login.Update.
                        response = (WebExceptionStatus.UnknownError, "error");
                        Dictionary<string, string> post = Post("CONF", oath, "", "", "");
                        if (post != null)
                        {
                            response = await Request(ConfigurationStatic.Instance.Login.Url, new FormUrlEncodedContent(post));
                            // Same failure tests as the other branches: a non-success status, a
                            // body containing "EventCode" or an empty body all return false.
                            if (response.status != WebExceptionStatus.Success || response.result.Contains("EventCode") || string.IsNullOrEmpty(response.result))
                            {
                                PsLog.Instance.AppendLine("GetConfiguration error, response does not have configuration data.");
                                PsLog.Instance.Flush();
                                return false;
                            }

                            UserToken user = JsonConvert.DeserializeObject<UserToken>(response.result);

                            // A Polling or Timeout of 0 rejects the whole reply, and nothing is
                            // copied into Login.
                            if (user.Polling == 0 || user.Timeout == 0)
                            {
                                return false;
                            }

                            ConfigurationStatic.Instance.Login.CompanyName = user.CompanyName;
                            ConfigurationStatic.Instance.Login.Polling = user.Polling;
                            ConfigurationStatic.Instance.Login.Timeout = user.Timeout;
                            ConfigurationStatic.Instance.Login.Exist = true;
                            // About arrives URL-encoded and is kept unchanged when empty, so an
                            // earlier value survives.
                            if (!string.IsNullOrEmpty(user.About))
                            {
                                ConfigurationStatic.Instance.Login.About = WebUtility.UrlDecode(user.About);
                            }
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; the method then returns false below.
                PsLog.Instance.AppendLine("Utils - GetConfiguration - " + ex.Message);
            }

            PsLog.Instance.Flush();
            return false;
        }
        #endregion

        #region PUSH
        /// <summary>
        /// Registers the device token for push messages through a PUSH command. It returns true
        /// only when the server answers ACCEPT.
        /// </summary>
        public static async Task<bool> RegisterPush(int version, bool force = false)
        {
            try
            {
                // Without a device token there is nothing to register, so no request is made.
                if (string.IsNullOrEmpty(ConfigurationStatic.Instance.AppSettings.DeviceToken))
                {
                    PsLog.Instance.WriteLine("Device Token is empty.");
                    return false;
                }

                // The non-short-circuit | evaluates both sides but gives the same result as ||.
                // Registration is sent only for a new token or when forced.
                if (ConfigurationStatic.Instance.AppSettings.IsNewToken | force)
                {
                    Reply reply = await RequestWithAuth("PUSH", "", ConfigurationStatic.Instance.AppSettings.DeviceToken, "", version, null);
                    PsLog.Instance.AppendLine($"Register Push - Code: {reply.Code}");


                    if (reply.Code == AuthenticationReplyCode.ACCEPT)
                    {
                        // Clearing the flag stops later calls from sending the same token again
                        // unless force is set.
                        ConfigurationStatic.Instance.AppSettings.IsNewToken = false;

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                PsLog.Instance.AppendLine("Login - RegisterPush - " + ex.Message);
            }
            // Reached on a non-ACCEPT reply, when no registration was needed, or after an
            // exception.
            return false;
        }
		#endregion
	}
}
