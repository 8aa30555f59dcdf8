/*
 * Carries a "ReceiveComplete" message that pairs a transfer set id with an error text. The
 * two-string constructor builds one to send, and the JSON constructors rely on the base class plus
 * InitWithCoder to rebuild one that was received. Both directions go through a key/value
 * dictionary that the base coder turns into JSON or reads from it.
 */
using System.Collections.Generic;
using System.Text;

namespace Elbenix.AirMount.Core
{
    public class MessageReceiveComplete : ProtocolMessage
    {
        public string TransferSetId { get; private set; }

        public string Error { get; private set; }

        /// <summary>
        /// Pass null or an empty string as the error when there is none. In either case no error
        /// key is encoded, and the receiver sees Error as null.
        /// </summary>
        public MessageReceiveComplete(string transferSetId, string error)
        {
            Message = "ReceiveComplete";
            TransferSetId = transferSetId;
            Error = error;
        }

        public MessageReceiveComplete(byte[] jsonData)
            : base(jsonData)
        {
        }

        public MessageReceiveComplete(string jsonString)
            : base(jsonString)
        {
        }

        public MessageReceiveComplete Clone()
        {
            return (MessageReceiveComplete)MemberwiseClone();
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
            // The error key is written before the transfer set id. This order has no effect on
            // decoding, which looks up each key by name.
            if (string.IsNullOrEmpty(Error) == false)
            {
                dictionary.Add(ERROR_MESSAGE_KEY, Error);
            }
            if (string.IsNullOrEmpty(TransferSetId) == false)
            {
                dictionary.Add(TRANSFER_SET_ID_KEY, TransferSetId);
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
            // A missing error key leaves Error null, which is the only sign of "no error"
            // available after decoding.
            if (dictionary.TryGetValue(ERROR_MESSAGE_KEY, out value))
            {
                Error = (string)value;
            }
            if (dictionary.TryGetValue(TRANSFER_SET_ID_KEY, out value))
            {
                TransferSetId = (string)value;
            }
        }

        /*
         * Base.
         */

        protected override string ClassName()
        {
            // The literal name is returned, so it stays the same even if the class is renamed.
            return "MessageReceiveComplete";
        }
    }
}
