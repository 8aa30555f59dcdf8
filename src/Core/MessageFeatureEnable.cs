/*
 * Builds and reads a "FeatureEnable" protocol message that carries a source id, a destination id
 * and a text payload. The payload is gzip-compressed when encoded and decompressed when decoded.
 * The three-string constructor makes an outgoing message, while the byte and string constructors
 * pass JSON to the base class. InitWithCoder copies the keys it recognises from a decoded
 * dictionary into the properties. EncodeToJsonString does the reverse mapping and hands the
 * dictionary to the base coder, and EncodeToJsonData and ToString both return that same text.
 */
using System.Collections.Generic;
using System.Text;

namespace Elbenix.AirMount.Core
{
    public class MessageFeatureEnable : ProtocolMessage
    {
        public string SourceId { get; private set; }

        public string DestinationId { get; private set; }

        public string Content { get; private set; }

        /// <summary>
        /// Only the message name and the three values are set here, and GuidString is left to the
        /// base class. A null or empty argument is dropped later when the message is encoded.
        /// </summary>
        public MessageFeatureEnable(string srcId, string dstId, string content)
        {
            Message = "FeatureEnable";
            SourceId = srcId;
            DestinationId = dstId;
            Content = content;
        }

        public MessageFeatureEnable(byte[] jsonData)
            : base(jsonData)
        {
        }

        public MessageFeatureEnable(string jsonString)
            : base(jsonString)
        {
        }

        public MessageFeatureEnable Clone()
        {
            // MemberwiseClone makes a shallow copy, so the copy and the original point to the same
            // immutable id and content strings.
            return (MessageFeatureEnable)MemberwiseClone();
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
            // Content is compressed before it is stored, and it is skipped when compression gives
            // back null or empty text. For example, an empty Content writes no content key at all,
            // so a receiver decoding it leaves Content null.
            if (string.IsNullOrEmpty(Content) == false)
            {
                var content = Compression.GzipCompress(Content);
                if (string.IsNullOrEmpty(content) == false)
                {
                    dictionary.Add(CONTENT_KEY, content);
                }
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
            if (dictionary.TryGetValue(SOURCE_ID_KEY, out value))
            {
                SourceId = (string)value;
            }
            if (dictionary.TryGetValue(DESTINATION_ID_KEY, out value))
            {
                DestinationId = (string)value;
            }
            // The value must be the compressed string written by the encode step. It is cast to
            // string and then passed to GzipDecompress, and a value that is not a string makes the
            // cast throw InvalidCastException.
            if (dictionary.TryGetValue(CONTENT_KEY, out value))
            {
                Content = Compression.GzipDecompress((string)value);
            }
        }

        /*
         * Base.
         */

        protected override string ClassName()
        {
            // The other message classes here return their own literal name, but this one returns
            // whatever the base implementation gives.
            return base.ClassName();
        }
    }
}
