/*
 * Builds a "RejectTransfer" reply that holds the rejected transfer request as encoded JSON text.
 * The outgoing constructor takes the request and captures its encoding. The byte and string
 * constructors defer to the base class, and InitWithCoder restores the fields. Encoding writes the
 * message name, guid and embedded request through the base coder.
 */
using System.Collections.Generic;
using System.Text;

namespace Elbenix.AirMount.Core
{
    public class MessageRejectTransfer : ProtocolMessage
    {
        public string ForMessage { get; private set; }

        /// <summary>
        /// The request is encoded at this moment, so editing it afterwards does not change
        /// ForMessage. A null request throws NullReferenceException.
        /// </summary>
        public MessageRejectTransfer(MessageRequestToTransfer message)
        {
            Message = "RejectTransfer";
            ForMessage = message.EncodeToJsonString();
        }

        public MessageRejectTransfer(byte[] jsonData)
            : base(jsonData)
        {
        }

        public MessageRejectTransfer(string jsonString)
            : base(jsonString)
        {
        }

        public MessageRejectTransfer Clone()
        {
            return (MessageRejectTransfer)MemberwiseClone();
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
            // When the embedded request encodes to an empty string, the key is left out and the
            // receiver sees ForMessage as null.
            if (string.IsNullOrEmpty(ForMessage) == false)
            {
                dictionary.Add(FOR_MESSAGE_KEY, ForMessage);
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
            if (dictionary.TryGetValue(FOR_MESSAGE_KEY, out value))
            {
                // The value is the raw JSON of the rejected request, and
                // MessageRequestToTransfer's string constructor can parse it back.
                ForMessage = (string)value;
            }
        }

        /*
         * Base.
         */

        protected override string ClassName()
        {
            // The name is fixed text, not taken from the runtime type.
            return "MessageRejectTransfer";
        }
    }
}
