/*
 * Models the "RequestToTransfer" message, which carries source and destination ids, a transfer set
 * id, a list of thumbnail images and a MixedUTI flag. The five-argument constructor builds an
 * outgoing request. The JSON constructors defer to the base class, and InitWithCoder restores the
 * fields. Encoding writes the ids and the flag into a dictionary for the base coder.
 * MessageRejectTransfer embeds the encoded form of an instance of this class.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Elbenix.AirMount.Core
{
    public class MessageRequestToTransfer : ProtocolMessage
    {
        public string SourceId { get; private set; }

        public string DestinationId { get; private set; }

        public string TransferSetId { get; private set; }

        /// <summary>
        /// Thumbnails are set only by the constructor and cleared by RemoveThumbnails. Neither
        /// EncodeToJsonString nor InitWithCoder reads or writes them, so a request rebuilt from
        /// JSON has Thumbnails null.
        /// </summary>
        public List<byte[]> Thumbnails { get; private set; }

        /// <summary>
        /// Unlike the other properties, MixedUTI has a public setter, so it can be changed after
        /// construction. It defaults to false.
        /// </summary>
        public bool MixedUTI { get; set; }

        public MessageRequestToTransfer(string srcId, string srcName, string dstId, string transferSetId, List<byte[]> thumbnails)
        {
            Message = "RequestToTransfer";
            SourceId = srcId;
            DestinationId = dstId;
            TransferSetId = transferSetId;
            Thumbnails = thumbnails;
        }

        public MessageRequestToTransfer(byte[] jsonData)
            : base(jsonData)
        {
        }

        public MessageRequestToTransfer(string jsonString)
            : base(jsonString)
        {
        }

        /// <summary>
        /// The new keyword hides the base Clone, and the result is cast to this type. The cast
        /// throws InvalidCastException if the base returns an object of a different type.
        /// </summary>
        public new MessageRequestToTransfer Clone()
        {
            return (MessageRequestToTransfer)base.Clone();
        }

        public void RemoveThumbnails()
        {
            // This drops only the reference held here, and the list object itself is not modified.
            Thumbnails = null;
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
            if (string.IsNullOrEmpty(TransferSetId) == false)
            {
                dictionary.Add(TRANSFER_SET_ID_KEY, TransferSetId);
            }
            // MixedUTI is always written, so false appears in the output too. The string keys, by
            // contrast, vanish when empty.
            dictionary.Add(MIXED_UTI_KEY, MixedUTI);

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
            if (dictionary.TryGetValue(SOURCE_ID_KEY, out value))
            {
                SourceId = (string)value;
            }
            if (dictionary.TryGetValue(DESTINATION_ID_KEY, out value))
            {
                DestinationId = (string)value;
            }
            if (dictionary.TryGetValue(TRANSFER_SET_ID_KEY, out value))
            {
                TransferSetId = (string)value;
            }
            if(dictionary.TryGetValue(MIXED_UTI_KEY, out value))
            {
                // Convert.ToBoolean accepts a bool, the strings "True" or "False" in any case, or
                // a number, where any non-zero value gives true. A missing key leaves MixedUTI
                // false.
                MixedUTI = Convert.ToBoolean(value);
            }
        }

        /*
         * Base.
         */

        protected override string ClassName()
        {
            // Literal name of this message type.
            return "MessageRequestToTransfer";
        }
    }
}
