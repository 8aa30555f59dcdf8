/*
 * Models the "RequestDeviceProperty" message, which is addressed from a source id to a destination
 * id and carries no other data. One constructor builds it for sending, and the JSON constructors
 * feed the base class for receiving. EncodeToJsonString and InitWithCoder are mirror images over
 * the same four keys.
 */
using System.Collections.Generic;
using System.Text;

namespace Elbenix.AirMount.Core
{
    public class MessageRequestDeviceProperty : ProtocolMessage
    {
        public string SourceId { get; private set; }

        public string DestinationId { get; private set; }

        /// <summary>
        /// The type name is set here so the receiver can tell this message apart from others with
        /// the same id fields.
        /// </summary>
        public MessageRequestDeviceProperty(string srcId, string dstId)
        {
            Message = "RequestDeviceProperty";
            SourceId = srcId;
            DestinationId = dstId;
        }

        public MessageRequestDeviceProperty(byte[] jsonData)
            : base(jsonData)
        {
        }

        public MessageRequestDeviceProperty(string jsonString)
            : base(jsonString)
        {
        }

        public MessageRequestDeviceProperty Clone()
        {
            // The copy is shallow, but every property of this class is an immutable string.
            return (MessageRequestDeviceProperty)MemberwiseClone();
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
            // Null and empty values are both treated as absent. For example, a message built with
            // dstId "" encodes without a destination key.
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
            // A non-string value under any of these keys makes its cast throw
            // InvalidCastException, and a missing key is simply skipped.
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
        }

        /*
         * Base.
         */

        protected override string ClassName()
        {
            // Fixed literal, which must match the class name.
            return "MessageRequestDeviceProperty";
        }
    }
}
