/*
 * Models the "RequestToUnpairAndSwitch" message, which adds a required-switch flag to a source id
 * and a destination id. The three-argument constructor builds it for sending. The JSON
 * constructors hand the input to the base class, and InitWithCoder fills the properties. The flag
 * goes through the dictionary as a bool, which is always written.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Elbenix.AirMount.Core
{
    public class MessageRequestToUnpairAndSwitch : ProtocolMessage
    {
        public string SourceId { get; private set; }

        public string DestinationId { get; private set; }

        public bool SwitchRequired { get; private set; }

        /// <summary>
        /// switchRequired is stored as given and is always encoded, while null or empty ids are
        /// left out.
        /// </summary>
        public MessageRequestToUnpairAndSwitch(string srcId, string dstId, bool switchRequired)
        {
            Message = "RequestToUnpairAndSwitch";
            SourceId = srcId;
            DestinationId = dstId;
            SwitchRequired = switchRequired;
        }

        public MessageRequestToUnpairAndSwitch(byte[] jsonData)
            : base(jsonData)
        {
        }

        public MessageRequestToUnpairAndSwitch(string jsonString)
            : base(jsonString)
        {
        }

        public MessageRequestToUnpairAndSwitch Clone()
        {
            return (MessageRequestToUnpairAndSwitch)MemberwiseClone();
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
            // The flag is written unconditionally, so a receiver can tell an explicit false apart
            // from a missing key in the JSON.
            dictionary.Add(SWITCH_REQUIRED_KEY, SwitchRequired);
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
            if (dictionary.TryGetValue(SWITCH_REQUIRED_KEY, out value))
            {
                // Convert.ToBoolean turns the decoded value into a bool. For example, true, "true"
                // or 1 all give true, and a null value gives false. Without this key,
                // SwitchRequired stays at its default of false.
                SwitchRequired = Convert.ToBoolean(value);
            }
        }

        /*
         * Base.
         */

        protected override string ClassName()
        {
            // Literal name, kept equal to the class name.
            return "MessageRequestToUnpairAndSwitch";
        }
    }
}
