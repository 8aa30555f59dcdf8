using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Elbenix.Kit;
using Newtonsoft.Json;

namespace Elbenix.AirMount.Core
{
    /// <summary>
    /// A base class representing protocol messages for device communication
    /// </summary>
    public abstract class ProtocolMessage
    {
        #region Constants

        private static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(ProtocolMessage).Name);

        /// <summary>
        /// Passed to the decoder by ProtocolHandler. SetupWithJsonString also strips it from a
        /// class name to fill Message, e.g. "MessageAck" gives "Ack".
        /// </summary>
        public const string PREFIX = "Message";

        /// <summary>
        /// JSON keys shared with the peer. Renaming any of them changes the wire format, and the
        /// peer must use the same strings.
        /// </summary>
        public const string MESSAGE_KEY = "message";
        public const string GUID_KEY = "guid";
        public const string SOURCE_ID_KEY = "srcid";
        public const string DESTINATION_ID_KEY = "dstid";
        public const string TRANSFER_SET_ID_KEY = "xfersetid";
        public const string THUMBNAILS_KEY = "thumbs";
        public const string ERROR_MESSAGE_KEY = "errorMessage";
        public const string FOR_MESSAGE_KEY = "formessage";
        public const string MIXED_UTI_KEY = "mixedUTI";
        public const string APP_VERSION_KEY = "appVersion";
        public const string AVAILABLE_FEATURES_KEY = "availableFeatures";
        public const string REASON_KEY = "reason";
        public const string CONTENT_KEY = "content";
        public const string AMP_REQUEST_KEY = "request";
        public const string ERROR_KEY = "error";
        public const string LOGICAL_URL_KEY = "logicalURL";
        public const string NOTIFICATION_TYPE_KEY = "notificationType";
        public const string TOTAL_STORAGE_IN_BYTES_KEY = "totalStorageInBytes";
        public const string FREE_STORAGE_IN_BYTES_KEY = "freeStorageInBytes";
        public const string SWITCH_REQUIRED_KEY = "switchRequired";

        #endregion

        #region Public Properties

        /// <summary>
        /// The protocol message which will be used in different protocol message encodings
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The corresponding GUID string generated from the protocol message
        /// </summary>
        public string GuidString { get; protected set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor that generates default message and GUID string
        /// </summary>
        public ProtocolMessage()
        {
            // Only this constructor sets defaults. A message decoded from JSON keeps Message and
            // GuidString null unless InitWithCoder fills them.
            Message = "--";
            GuidString = Guid.NewGuid().ToString();
        }
                
        /// <summary>
        /// Constructor with JSON string converted from JSON data
        /// </summary>
        /// <param name="jsonData">The JSON data from received protocol messages</param>
        public ProtocolMessage(byte[] jsonData)
        {
            if (jsonData != null)
            {
                // Encoding.UTF8 replaces invalid bytes instead of throwing. This catch covers
                // exceptions from overrides of SetupWithJsonString that do not catch their own.
                try
                {
                    string jsonString = Encoding.UTF8.GetString(jsonData);
                    if (!String.IsNullOrEmpty(jsonString))
                    {
                        // SetupWithJsonString and InitWithCoder are virtual and run from this base
                        // constructor. A derived override therefore runs before the derived
                        // constructor body and cannot rely on anything that body sets. Bad input
                        // never throws out of here; it leaves a partly filled object and a
                        // warning.
                        bool success = SetupWithJsonString(jsonString);
                        if (!success)
                        {
                            logger.Warn("Problem de-serializing JSON data in {0}: {1}", ClassName(), jsonString);
                        }
                    }
                    else
                    {
                        logger.Warn("Problem de-serializing JSON data in {0} as the string is null/empty", ClassName());
                    }
                }
                catch (Exception e)
                {
                    logger.Warn("Problem de-serializing JSON data in {0} due to {1}", ClassName(), e.ToString());
                }
            }
            else
            {
                logger.Warn("Problem de-serializing JSON data in {0} as the data is null", ClassName());
            }
        }

        /// <summary>
        /// Constructor from decoding received JSON string message
        /// </summary>
        /// <param name="jsonString">The JSON string received from a JSON message encoding</param>
        public ProtocolMessage(string jsonString)
        {
            if (!String.IsNullOrEmpty(jsonString))
            {
                bool success = SetupWithJsonString(jsonString);
                if (!success)
                {
                    logger.Warn("Problem de-serializing JSON string in {0}: {1}", ClassName(), jsonString);
                }
            }
            else
            {
                logger.Warn("Problem de-serializing JSON string in {0} as the string is null/empty", ClassName());
            }
        }

        #endregion
        
        #region Instance Methods

        /// <summary>
        /// Method to encode the protocol message into JSON data
        /// </summary>
        /// <returns>The JSON data converted from JSON string</returns>
        public virtual byte[] EncodeToJsonData()
        {
            return Encoding.UTF8.GetBytes(EncodeToJsonString());
        }

        /// <summary>
        /// Method to encode the protocol message into JSON string
        /// </summary>
        /// <returns>The encoded JSON string</returns>
        public virtual string EncodeToJsonString()
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();

            // Empty values are left out of the JSON instead of being sent as empty strings.
            if (!String.IsNullOrEmpty(Message))
            {
                dictionary.Add(MESSAGE_KEY, Message);
            }
            if (!String.IsNullOrEmpty(GuidString))
            {
                dictionary.Add(GUID_KEY, GuidString);
            }

            return JsonConvert.SerializeObject(dictionary);
        }

        /// <summary>
        /// Method to clone the protocol message
        /// </summary>
        /// <returns>A clone of the protocol message</returns>
        public virtual ProtocolMessage Clone()
        {
            // This is a shallow copy. Reference members such as lists are shared with the
            // original, and the clone keeps the same GuidString.
            return (ProtocolMessage)MemberwiseClone();
        }
        
        #region Private Methods

        /// <summary>
        /// Method to return the class name
        /// </summary>
        /// <returns>The class name string</returns>
        protected virtual string ClassName()
        {
            // Overrides make log lines and the fallback Message name the concrete type. The base
            // version gives "ProtocolMessage".
            return typeof(ProtocolMessage).Name;
        }

        /// <summary>
        /// Method to setup the protocol message with a specified JSON string
        /// </summary>
        /// <param name="jsonString">The JSON string that represents the protocol message</param>
        /// <returns>A bool flag indicating whether the JSON string can be setup into a well formed protocol message object</returns>
        protected virtual bool SetupWithJsonString(string jsonString)
        {
            try
            {
                var jsonObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonString);
                // A top-level JSON array or scalar makes DeserializeObject throw and lands in the
                // catch. The literal null yields null, and GetType then throws into the same
                // catch.
                if (jsonObject.GetType() == typeof(Dictionary<string, object>))
                {
                    InitWithCoder(jsonObject);

                    return true;
                }
            }
            catch (Exception e)
            {
                logger.Warn("Problem de-serializing {0} from JSON string {1} due to {2}", ClassName(), jsonString, e.ToString());
                // With the base ClassName this sets "Protocol". A ClassName of "MessageAck" would
                // give "Ack".
                Message = ClassName().Replace(PREFIX, String.Empty);
            }

            return false;
        }

        /// <summary>
        /// Method to setup the protocol message with an initialized dictionary object
        /// </summary>
        /// <param name="dictionary">The dictionary object that contains the protocol message information</param>
        protected virtual void InitWithCoder(Dictionary<string, object> dictionary)
        {
            
        }

        /// <summary>
        /// Method to encode a protocol message with a JSON dictionary object
        /// </summary>
        /// <param name="dictionary">The JSON dictionary object</param>
        /// <returns>A JSON encoded string</returns>
        protected string EncodeWithCoder(Dictionary<string, object> dictionary)
        {
            try
            {
                return JsonConvert.SerializeObject(dictionary);
            }
            catch (Exception e)
            {
                logger.Warn("Problem serializing {0} to JSON due to {1}", dictionary.PrettyPrint(), e.ToString());
            }

            // On failure this returns an empty string, not null.
            return String.Empty;
        }

        #endregion

        #endregion
    }
}
