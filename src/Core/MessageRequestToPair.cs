/*
 * Models the "RequestToPair" message, which carries a source id, a destination id and the sender's
 * application version string. The three-string constructor builds an outgoing request. The JSON
 * constructors and InitWithCoder rebuild a received one. A whole instance of this class is encoded
 * and embedded in MessageRejectPairing, so the fields written here also make up what a rejection
 * carries.
 */
using System.Collections.Generic;
using System.Text;

namespace Elbenix.AirMount.Core
{
    public class MessageRequestToPair : ProtocolMessage
    {
        public string SourceId { get; private set; }

        public string DestinationId { get; private set; }

        public string AppVersion { get; private set; }

        /// <summary>
        /// Each argument is stored as given, and null or empty ones disappear from the encoded
        /// form.
        /// </summary>
        public MessageRequestToPair(string srcId, string dstId, string appVersion)
        {
            Message = "RequestToPair";
            SourceId = srcId;
            DestinationId = dstId;
            AppVersion = appVersion;
        }

        public MessageRequestToPair(byte[] jsonData)
            : base(jsonData)
        {
        }

        public MessageRequestToPair(string jsonString)
            : base(jsonString)
        {
        }

        public MessageRequestToPair Clone()
        {
            return (MessageRequestToPair)MemberwiseClone();
        }

        public override byte[] EncodeToJsonData()
        {
            return Encoding.UTF8.GetBytes(EncodeToJsonString());
        }

        /*
         * Encode.
         */

        public override string EncodeToJsonString()
        {
            var dictionary = new Dictionary<string, object>();
            if (string.IsNullOrEmpty(Message) == false)
            {
                dictionary.Add(MESSAGE_KEY, Message);
            }
            if (string.IsNullOrEmpty(GuidString) == false)
            {
                dictionary.Add(GUID_KEY, GuidString);
            }
            if (string.IsNullOrEmpty(SourceId) == false)
            {
                dictionary.Add(SOURCE_ID_KEY, SourceId);
            }
            if (string.IsNullOrEmpty(DestinationId) == false)
            {
                dictionary.Add(DESTINATION_ID_KEY, DestinationId);
            }
            // The version is passed through as opaque text, and nothing here parses or compares
            // it. An empty version omits the key.
            if (string.IsNullOrEmpty(AppVersion) == false)
            {
                dictionary.Add(APP_VERSION_KEY, AppVersion);
            }
            return EncodeWithCoder(dictionary);
        }

        public override string ToString()
        {
            return EncodeToJsonString();
        }

        /*
         * Decode.
         */

        protected override void InitWithCoder(Dictionary<string, object> dictionary)
        {
            // Each of the five keys is read independently. For example, JSON holding only the
            // message and source keys yields a request whose DestinationId and AppVersion are
            // null.
            object value;
            if (dictionary.TryGetValue(MESSAGE_KEY, out value))
            {
                Message = (string)value;
            }
            if (dictionary.TryGetValue(GUID_KEY, out value))
            {
                GuidString = (string)value;
            }
            if (dictionary.TryGetValue(SOURCE_ID_KEY, out value))
            {
                SourceId = (string)value;
            }
            if (dictionary.TryGetValue(DESTINATION_ID_KEY, out value))
            {
                DestinationId = (string)value;
            }
            if (dictionary.TryGetValue(APP_VERSION_KEY, out value))
            {
                AppVersion = (string)value;
            }
        }

        /*
         * Base.
         */

        protected override string ClassName()
        {
            // Literal name, independent of the runtime type.
            return "MessageRequestToPair";
        }
    }
}
