/*
 * Builds a "RejectPairing" reply that embeds the rejected pairing request as JSON text, together
 * with a reason string. The outgoing constructor captures the request's encoding at once. The JSON
 * constructors and InitWithCoder rebuild the same two fields on the receiving side. Encoding goes
 * through a dictionary handed to the base coder.
 */
using System.Collections.Generic;
using System.Text;

namespace Elbenix.AirMount.Core
{
    public class MessageRejectPairing : ProtocolMessage
    {
        public string ForMessage { get; private set; }

        public string Reason { get; private set; }

        /// <summary>
        /// The request is encoded right now and kept as a string, so later changes to the request
        /// object do not affect ForMessage. A null request throws NullReferenceException here.
        /// </summary>
        public MessageRejectPairing(MessageRequestToPair message, string reason)
        {
            Message = "RejectPairing";
            ForMessage = message.EncodeToJsonString();
            Reason = reason;
        }

        public MessageRejectPairing(byte[] jsonData)
            : base(jsonData)
        {
        }

        public MessageRejectPairing(string jsonString)
            : base(jsonString)
        {
        }

        public MessageRejectPairing Clone()
        {
            return (MessageRejectPairing)MemberwiseClone();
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
            // ForMessage is a complete JSON document stored as a single string value inside the
            // outer message.
            if (string.IsNullOrEmpty(ForMessage) == false)
            {
                dictionary.Add(FOR_MESSAGE_KEY, ForMessage);
            }
            if (string.IsNullOrEmpty(Reason) == false)
            {
                dictionary.Add(REASON_KEY, Reason);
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
            // ForMessage comes back as raw JSON text. To turn it into a request object again, pass
            // it to the string constructor of MessageRequestToPair.
            if (dictionary.TryGetValue(FOR_MESSAGE_KEY, out value))
            {
                ForMessage = (string)value;
            }
            if (dictionary.TryGetValue(REASON_KEY, out value))
            {
                Reason = (string)value;
            }
        }

        /*
         * Base.
         */

        protected override string ClassName()
        {
            // Returns the literal class name.
            return "MessageRejectPairing";
        }
    }
}
