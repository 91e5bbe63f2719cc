/*
 * Data object holding a reply's code, state, message, event code, version and extra properties.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace JalmeRix
{
    public class Reply
    {
        public int Code { get; set; }

        public string State { get; set; }

        public string Message { get; set; }

        public int EventCode { get; set; }

        public int Version { get; set; }

        /// <summary>
        /// Null until assigned.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }
    }
}
