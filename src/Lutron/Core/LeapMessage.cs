/*
 * Wraps one line of LEAP JSON. Parse turns the text into a dictionary tree and keeps both the tree
 * and the raw text. The header properties read their fields out of that tree on every access
 * instead of caching them.
 */
using System;
using System.Collections.Generic;

namespace EvvoNia.Lutron.Core
{
    /// <summary>Mensagem LEAP: invólucro JSON padrão — Header (Url, StatusCode, ClientTag, MessageBodyType) + Body.</summary>
    public sealed class LeapMessage
    {
        public LeapMessage(Dictionary<string, object> root, string raw)
        {
            Root = root ?? new Dictionary<string, object>();
            Raw = raw;
        }

        public Dictionary<string, object> Root { get; }
        public string Raw { get; }

        public Dictionary<string, object> Header { get { return Root.Obj("Header"); } }
        public Dictionary<string, object> Body { get { return Root.Obj("Body"); } }

        public string CommuniqueType { get { return Root.Str("CommuniqueType"); } }
        public string Url { get { return Header.Str("Url"); } }
        public string ClientTag { get { return Header.Str("ClientTag"); } }
        /// <summary>
        /// A missing StatusCode reads as empty, so IsOk is false for it. A status such as "200 OK"
        /// or "201 Created" counts as OK because only the leading "2" is tested.
        /// </summary>
        public string StatusCode { get { return Header.Str("StatusCode") ?? string.Empty; } }
        public string MessageBodyType { get { return Header.Str("MessageBodyType"); } }
        public string ContentType { get { return Header.Str("ContentType") ?? string.Empty; } }
        public bool IsOk { get { return StatusCode.StartsWith("2", StringComparison.Ordinal); } }

        public static LeapMessage Parse(string line)
        {
            try
            {
                var root = MiniJson.Parse(line) as Dictionary<string, object>;
                // Valid JSON whose top level is not an object, such as an array, also gives null.
                return root == null ? null : new LeapMessage(root, line);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }

    public sealed class LeapException : Exception
    {
        public LeapException(string message, Exception inner = null) : base(message, inner) { }
    }
}
