/*
 * Models the "RequestToDisconnect" message, which carries only the id of the side that sends it.
 * The outgoing constructor sets that id, and the JSON constructors hand the input to the base
 * class. Encoding and decoding map the message name, guid and source id through a dictionary.
 */
using System.Collections.Generic;
using System.Text;

namespace Elbenix.AirMount.Core
{
    public class MessageRequestToDisconnect : ProtocolMessage
    {
        public string SourceId { get; private set; }

        /// <summary>
        /// Only SourceId is stored, and this message has no destination field.
        /// </summary>
        public MessageRequestToDisconnect(string srcId, bool dummy = false)
        {
            Message = "RequestToDisconnect";
            SourceId = srcId;
        }

        public MessageRequestToDisconnect(byte[] jsonData)
            : base(jsonData)
        {
        }

        public MessageRequestToDisconnect(string jsonString)
            : base(jsonString)
        {
        }

        public MessageRequestToDisconnect Clone()
        {
            return (MessageRequestToDisconnect)MemberwiseClone();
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
            // With an empty source id, the encoded message holds just the name and guid.
            if (string.IsNullOrEmpty(SourceId) == false)
            {
                dictionary.Add(SOURCE_ID_KEY, SourceId);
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
            object value;
            if (dictionary.TryGetValue(MESSAGE_KEY, out value))
            {
                Message = (string)value;
            }
            if (dictionary.TryGetValue(GUID_KEY, out value))
            {
                GuidString = (string)value;
            }
            // SourceId stays null if the key is absent, and a non-string value throws
            // InvalidCastException on the cast.
            if (dictionary.TryGetValue(SOURCE_ID_KEY, out value))
            {
                SourceId = (string)value;
            }
        }

        /*
         * Base.
         */

        protected override string ClassName()
        {
            // Literal type name.
            return "MessageRequestToDisconnect";
        }
    }
}
