/*
 * Posts login-related requests to the login URL in the shared configuration, using an
 * Android-native HTTP handler, and returns the response body as a string. One overload sends a
 * serialized request object as JSON. The other sends form fields, adds device details for push
 * commands, and returns the body only when the server replies with a JSON content type.
 */
using Android.OS;
using Newtonsoft.Json;
using JalmeRix.Auth;
using JalmeRix.Config;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Android.Net;

namespace JalmeRix.Droid
{
    public class AndroidHttpRequest
    {
        /// <summary>
        /// Post an authentication request as JSON to the login url.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<string> Request(AuthenticationRequest request)
        {
            // A new client is created and disposed on each call, and the URL is read from the
            // shared login configuration at call time.
            using (var client = new HttpClient(new AndroidClientHandler()))
                using (var response = await client.PostAsync(ConfigurationStatic.Instance.Login.Url, new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")))
                using (HttpContent content = response.Content)
                {
                    return await content.ReadAsStringAsync();
                }
        }

        /// <summary>
        /// Post form values to the login url.
        /// </summary>
        /// <param name="post"></param>
        /// <returns></returns>
        public async Task<string> Request(Dictionary<string, string> post)
        {
            // The dictionary must contain a "command" key or the indexer throws. For "PUSH" the
            // caller's dictionary is changed in place, and Add throws if any of these four keys is
            // already present.
            if (post["command"] == "PUSH")
            {
                post.Add("manufacturer", Build.Manufacturer);
                post.Add("model", Build.Model);
                post.Add("os", "Android");
                post.Add("version", Build.VERSION.Release);
            }
            using (var client = new HttpClient(new AndroidClientHandler()))
                using (var response = await client.PostAsync(ConfigurationStatic.Instance.Login.Url, new FormUrlEncodedContent(post)))
                using (HttpContent content = response.Content)
                {
                    var mime = content.Headers.ContentType.MediaType;
                    // This is a case-insensitive substring test on the media type, so any type
                    // containing "application/json" passes.
                    if (mime.IndexOf("application/json", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return await content.ReadAsStringAsync();
                    }
                }
            // An empty string tells callers that the reply was not JSON.
            return "";
        }
    }
}
