/*
 * Plain data shapes for an authentication exchange: a request with credentials, session, method
 * and client address, and a reply with an integer outcome, message, session and named byte-valued
 * properties. They hold no logic. AuthenticationReplyCode lists the five outcome values, 1 to 5,
 * that Code can be compared with.
 */
using System.Collections.Generic;

namespace JalmeRix.Auth
{
    public class AuthenticationProperty
    {
        public string Key { get; set; }
        public byte[] Value { get; set; }
    }

    public class AuthenticationReply
    {
        public int Code { get; set; }
        public int EventCode { get; set; }
        public string Message { get; set; }
        public string Method { get; set; }
        public string SessionId { get; set; }
        public string Username { get; set; }
        public List<AuthenticationProperty> Properties { get; set; }
    }

    public class AuthenticationReplyCode
    {
        public const int ACCEPT = 1;
        public const int CHALLENGE = 2;
        public const int REJECT_CHALLENGE = 3;
        public const int REJECT = 4;
        public const int ERROR = 5;
    }

    public class AuthenticationRequest
    {
        public string Username { get; set; }
        public string UserStorageName { get; set; }
        public string Password { get; set; }
        public string Method { get; set; }
        public string SessionId { get; set; }
        public string ClientIp { get; set; }
        /// <summary>
        /// An array here, while the reply carries its properties as a List.
        /// </summary>
        public AuthenticationProperty[] Properties { get; set; }
    }
}
