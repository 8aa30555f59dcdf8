/*
 * Defines the JSON messages sent between peers and the decoder that turns received bytes back into
 * the right message class. Each message class puts its non-empty fields into a dictionary, hands
 * it to the inherited EncodeWithCoder, and reads the same keys back in its InitWithCoder override.
 * Nested values travel as JSON strings inside the outer JSON: an AMPRequest, an Error, a logical
 * URL or a whole earlier message. Text content is passed through Compression.GzipCompress.
 * MessageDecoder reads the field under ProtocolMessage.MESSAGE_KEY, builds a class name from it,
 * creates that class with the same JSON and gives the result to a delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NLog;
using Elbenix.Kit;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elbenix.AirMount.Core {

    /// <summary>
    /// Describes one create, read, update or delete operation on a URL, with a byte range given by
    /// Offset and Length. It travels as a JSON string inside MessageAMPRequest and
    /// MessageAMPResponse. Unlike the message classes, it does its own JSON encoding and decoding
    /// instead of going through ProtocolMessage.
    /// </summary>
    public class AMPRequest {

        // Constants -------------------------------------------
        private static Logger logger = LogManager.GetLogger(typeof(AMPRequest).Name);

        /// <summary>
        /// These keys name the fields of the flat JSON object this class writes and reads. The
        /// encoder and decoder share them, so a key spelled differently on one side leaves that
        /// field at its default without any error.
        /// </summary>
        private const string REQUEST_TYPE_KEY = "requestType";
        private const string REQUEST_URL_KEY = "requestURL";
        private const string CONTENT_KEY = "content";
        private const string OFFSET_KEY = "offset";
        private const string LENGTH_KEY = "length";

        // Class Definitions -----------------------------------
        public enum Type { Create = 0, Read = 1, Update = 2, Delete = 3, Invalid = 4 }

        // Properties ---------------------------------------
        public AMPRequest.Type RequestType { get; set; }
        public Elbenix.Kit.Url RequestUrl { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// Offset and Length are a byte range; a Length too large for a long is clamped while
        /// parsing, as shown in SetupWithJsonString.
        /// </summary>
        public long Offset { get; set; }
        public long Length { get; set; }

        // Public Constructors ---------------------------------
        public AMPRequest() {
        }

        /// <summary>
        /// Bad input does not throw. A null or empty string, a false return, or an exception from
        /// SetupWithJsonString is only logged. The instance keeps the fields set before the failure
        /// and defaults for the rest: RequestType Create, Offset and Length 0, and null Url and
        /// Content.
        /// </summary>
        public AMPRequest(string jsonString) {
            if (!string.IsNullOrEmpty(jsonString)) {
                try {
                    if (!SetupWithJsonString(jsonString)) logger.Warn("Problem de-serializing JSON string in {0}: {1}", ClassName(), jsonString);
                } catch (Exception e) {
                    logger.Warn("Problem de-serializing JSON string in {0}: {1} due to {2}", ClassName(), jsonString, e.Message);
                }
            } else {
                logger.Warn("Problem de-serializing JSON string in {0} as the string is null/empty", ClassName());
            }
        }

        // Public Methods --------------------------------------
        public string EncodeToJsonString() {

            // RequestType, Offset and Length are always written, but the URL and Content only when
            // present. An empty Content therefore comes back as null after a round trip.
            var dict = new Dictionary<string, object>();
            // Json.NET writes the enum as its number by default, so Read becomes 1;
            // SetupWithJsonString reads it back with Convert.ToUInt32.
            dict.Add(REQUEST_TYPE_KEY, RequestType);
            if (RequestUrl != null) dict.Add(REQUEST_URL_KEY, RequestUrl.ToString());
            if (!string.IsNullOrEmpty(Content)) dict.Add(CONTENT_KEY, Content);
            dict.Add(OFFSET_KEY, Offset);
            dict.Add(LENGTH_KEY, Length);

            return JsonConvert.SerializeObject(dict);
        }

        public virtual AMPRequest Clone() {
            // This is a shallow copy: the clone shares the same Url object as the original.
            return (AMPRequest)this.MemberwiseClone();
        }

        // Private Methods -------------------------------------
        private bool SetupWithJsonString(string jsonString) {

            // Json.NET gives long for whole numbers, double for decimals and JObject for nested
            // objects. Integers beyond the long range become BigInteger. A JSON literal null
            // yields a null dictionary, whose GetType call then throws; the constructor catches
            // and logs that.
            var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonString);
            if (dict.GetType() == typeof(Dictionary<string, object>)) {

                object value;

                // Convert.ToUInt32 throws on a negative number. A value above 4 casts to an
                // undefined Type instead of failing, so 7 becomes (Type)7, not Invalid.
                if (dict.TryGetValue(REQUEST_TYPE_KEY, out value)) this.RequestType = (AMPRequest.Type)Convert.ToUInt32(value);
                // These (string) casts throw if the JSON holds another kind of value under the
                // key, such as a number. Fields read before that point stay set.
                if (dict.TryGetValue(REQUEST_URL_KEY, out value)) this.RequestUrl = new Url((string)value);
                if (dict.TryGetValue(CONTENT_KEY, out value)) this.Content = (string)value;
                if (dict.TryGetValue(OFFSET_KEY, out value)) this.Offset = Convert.ToInt64(value);
                if (dict.TryGetValue(LENGTH_KEY, out value)) {
                    // Json.NET parses a length beyond the long range as BigInteger, for example
                    // 18446744073709551615. That value is stored as Int64.MaxValue instead of
                    // overflowing in Convert.ToInt64.
                    if (value.GetType() == typeof(System.Numerics.BigInteger)) {
                        this.Length = Int64.MaxValue;
                    } else {
                        this.Length = Convert.ToInt64(value);
                    }
                }

                return true;

            } else return false;
        }

        private String ClassName() {
            return typeof(AMPRequest).Name;
        }
    
    } // AMPRequest class definition

    /// <summary>
    /// Reply to a MessageRequestToPair. It embeds that whole request, re-encoded as a JSON string,
    /// under FOR_MESSAGE_KEY, together with a feature string.
    /// </summary>
    public class MessageAcceptPairing : ProtocolMessage {

        // Properties --------------------------------------
        public string ForMessage { get; private set; }
        public string AvailableFeatures { get; private set; }

        // Public Constructors -----------------------------
        public MessageAcceptPairing(MessageRequestToPair message, string availableFeatures) : base() {
            // MessageDecoder looks this class up by this string, so renaming the class means
            // changing the string too.
            this.Message = "AcceptPairing";
            // The request is encoded once, here, so later changes to that object do not show in
            // ForMessage. A null message throws NullReferenceException.
            this.ForMessage = message.EncodeToJsonString();
            this.AvailableFeatures = availableFeatures;
        }

        /// <summary>
        /// The bytes and string constructors pass received JSON straight to the ProtocolMessage
        /// constructor and add no parsing of their own.
        /// </summary>
        public MessageAcceptPairing(byte[] jsonData) : base(jsonData) {
        }

        public MessageAcceptPairing(string jsonString) : base(jsonString) {
        }

        // Public methods ----------------------------------
        public MessageAcceptPairing Clone() {
            // Every property declared in this class is a string, so the shallow copy shares
            // nothing mutable from here.
            return (MessageAcceptPairing)this.MemberwiseClone();
        }

        override public byte[] EncodeToJsonData() {
            // These are the UTF-8 bytes of the JSON string, matching the UTF-8 decoding in
            // MessageDecoder.MessageFromJsonData.
            return Encoding.UTF8.GetBytes(EncodeToJsonString());
        }

        override public string EncodeToJsonString() {
            var dict = new Dictionary<string, object>();
            // Null or empty fields are left out instead of written as empty strings, so on the
            // receiving side the matching property stays null.
            if (!string.IsNullOrEmpty(Message)) dict.Add(MESSAGE_KEY, Message);
            if (!string.IsNullOrEmpty(GuidString)) dict.Add(GUID_KEY, GuidString);
            if (!string.IsNullOrEmpty(ForMessage)) dict.Add(FOR_MESSAGE_KEY, ForMessage);
            if (!string.IsNullOrEmpty(AvailableFeatures)) dict.Add(AVAILABLE_FEATURES_KEY, AvailableFeatures);
            return EncodeWithCoder(dict);
        }

        override public string ToString() {
            // ToString returns the full encoding, so each log line or format of the message runs
            // the encoder again.
            return EncodeToJsonString();
        }

        // Protected methods -------------------------------
        override protected void InitWithCoder(Dictionary<string, object> dictionary) {

            object value;

            // Missing keys are skipped and the property keeps its value. A non-string value under
            // any of these keys makes the cast throw InvalidCastException, which this method does
            // not catch.
            if (dictionary.TryGetValue(MESSAGE_KEY, out value)) this.Message = (string)value;
            if (dictionary.TryGetValue(GUID_KEY, out value)) this.GuidString = (string)value;
            if (dictionary.TryGetValue(FOR_MESSAGE_KEY, out value)) this.ForMessage = (string)value;
            if (dictionary.TryGetValue(AVAILABLE_FEATURES_KEY, out value)) this.AvailableFeatures = (string)value;
        }

        override protected String ClassName() {
            return typeof(MessageAcceptPairing).Name;
        }

    } // MessageAcceptPairing class definition

    /// <summary>
    /// Same pattern as MessageAcceptPairing. It replies to a MessageRequestToTransfer with that
    /// request embedded as a JSON string, and has no feature list.
    /// </summary>
    public class MessageAcceptTransfer : ProtocolMessage {

        // Properties --------------------------------------
        public string ForMessage { get; private set; }

        // Public Constructors -----------------------------
        public MessageAcceptTransfer(MessageRequestToTransfer message) : base() {
            this.Message = "AcceptTransfer";
            this.ForMessage = message.EncodeToJsonString();
        }

        public MessageAcceptTransfer(byte[] jsonData) : base(jsonData) {
        }

        public MessageAcceptTransfer(string jsonString) : base(jsonString) {
        }

        // Public methods ----------------------------------
        public MessageAcceptTransfer Clone() {
            return (MessageAcceptTransfer)this.MemberwiseClone();
        }

        override public byte[] EncodeToJsonData() {
            return Encoding.UTF8.GetBytes(EncodeToJsonString());
        }

        override public string EncodeToJsonString() {
            var dict = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(Message)) dict.Add(MESSAGE_KEY, Message);
            if (!string.IsNullOrEmpty(GuidString)) dict.Add(GUID_KEY, GuidString);
            if (!string.IsNullOrEmpty(ForMessage)) dict.Add(FOR_MESSAGE_KEY, ForMessage);
            return EncodeWithCoder(dict);
        }

        override public string ToString() {
            return EncodeToJsonString();
        }

        // Protected methods -------------------------------
        override protected void InitWithCoder(Dictionary<string, object> dictionary) {

            object value;

            if (dictionary.TryGetValue(MESSAGE_KEY, out value)) this.Message = (string)value;
            if (dictionary.TryGetValue(GUID_KEY, out value)) this.GuidString = (string)value;
            if (dictionary.TryGetValue(FOR_MESSAGE_KEY, out value)) this.ForMessage = (string)value;
        }

        override protected String ClassName() {
            return typeof(MessageAcceptTransfer).Name;
        }

    } // MessageAcceptTransfer class definition

    /// <summary>
    /// Acknowledges any ProtocolMessage by carrying that message's full JSON in ForMessage.
    /// </summary>
    public class MessageAck : ProtocolMessage {

        // Properties -----------------------------
        public string ForMessage { get; private set; }

        // Public Constructors ---------------------
        public MessageAck(ProtocolMessage message) : base() {
            this.Message = "Ack";
            // EncodeToJsonString is virtual, so this stores the concrete subclass's full encoding.
            // Acking a MessageAMPNotification, for example, repeats its compressed content inside
            // this message's JSON.
            this.ForMessage = message.EncodeToJsonString();
        }

        public MessageAck(byte[] jsonData) : base(jsonData) {
        }

        public MessageAck(string jsonString) : base(jsonString) {
        }

        // Public methods ----------------------------------
        public MessageAck Clone() {
            return (MessageAck)this.MemberwiseClone();
        }

        override public byte[] EncodeToJsonData() {
            return Encoding.UTF8.GetBytes(EncodeToJsonString());
        }

        override public string EncodeToJsonString() {
            var dict = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(Message)) dict.Add(MESSAGE_KEY, Message);
            if (!string.IsNullOrEmpty(GuidString)) dict.Add(GUID_KEY, GuidString);
            if (!string.IsNullOrEmpty(ForMessage)) dict.Add(FOR_MESSAGE_KEY, ForMessage);
            return EncodeWithCoder(dict);
        }

        override public string ToString() {
            return EncodeToJsonString();
        }

        // Protected methods -------------------------------
        override protected void InitWithCoder(Dictionary<string, object> dictionary) {

            object value;

            if (dictionary.TryGetValue(MESSAGE_KEY, out value)) this.Message = (string)value;
            if (dictionary.TryGetValue(GUID_KEY, out value)) this.GuidString = (string)value;
            if (dictionary.TryGetValue(FOR_MESSAGE_KEY, out value)) this.ForMessage = (string)value;
        }

        override protected String ClassName() {
            return typeof(MessageAck).Name;
        }

    } // MessageAck class definition

    /// <summary>
    /// Tells a peer that something at LogicalUrl was created, deleted or updated, with optional
    /// content. Error has a public setter, unlike the other properties, so it can be attached after
    /// construction.
    /// </summary>
    public class MessageAMPNotification : ProtocolMessage {

        // Constants --------------------------------------------
        private static Logger logger = LogManager.GetLogger(typeof(MessageAMPNotification).Name);
        /// <summary>
        /// The numbering differs from AMPRequest.Type: Delete is 1 here but 3 there. Values must
        /// not be converted between the two enums by number.
        /// </summary>
        public enum Type { Create = 0, Delete = 1, Update = 2 }

        // Properties --------------------------------------
        public string SourceId { get; private set; }
        public string DestinationId { get; private set; }
        public string Content { get; private set; }
        public Elbenix.Kit.Url LogicalUrl { get; private set; }
        public MessageAMPNotification.Type NotificationType { get; private set; }

        public Elbenix.Kit.Error Error { get; set; }

        // Public Constructors -----------------------------
        public MessageAMPNotification(string srcId, string dstId, string content, MessageAMPNotification.Type type, Elbenix.Kit.Url url) : base() {
            this.Message = "AMPNotification";
            this.SourceId = srcId;
            this.DestinationId = dstId;
            this.Content = content;
            this.NotificationType = type;
            this.LogicalUrl = url;
        }

        public MessageAMPNotification(byte[] jsonData) : base(jsonData) {
        }

        public MessageAMPNotification(string jsonString) : base(jsonString) {
        }

        // Public methods ----------------------------------
        public MessageAMPNotification Clone() {
            return (MessageAMPNotification)this.MemberwiseClone();
        }

        override public byte[] EncodeToJsonData() {
            return Encoding.UTF8.GetBytes(EncodeToJsonString());
        }

        override public string EncodeToJsonString() {

            var dict = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(Message)) dict.Add(MESSAGE_KEY, Message);
            if (!string.IsNullOrEmpty(GuidString)) dict.Add(GUID_KEY, GuidString);
            if (!string.IsNullOrEmpty(SourceId)) dict.Add(SOURCE_ID_KEY, SourceId);
            if (!string.IsNullOrEmpty(DestinationId)) dict.Add(DESTINATION_ID_KEY, DestinationId);
            if (!string.IsNullOrEmpty(Content)) {
                // The compressed form is what is sent. If GzipCompress returns null or empty, the
                // content is left out of the message entirely, not sent uncompressed.
                string compressedString = Compression.GzipCompress(Content);
                if (!string.IsNullOrEmpty(compressedString)) dict.Add(CONTENT_KEY, compressedString);
            }
            // JSON string encoding for logicalURL
            if (LogicalUrl != null) {
                string logicalURLString = "";
                try {
                    // The URL is wrapped in its own one-key JSON object, and that JSON text is
                    // stored as a string under the same key. The outer JSON therefore holds an
                    // escaped string such as {"key":"url"}. InitWithCoder undoes both layers.
                    var nDict = new Dictionary<string, object>();
                    logicalURLString = LogicalUrl.ToString();
                    if (!string.IsNullOrEmpty(logicalURLString)) {
                        nDict.Add(LOGICAL_URL_KEY, logicalURLString);
                        string jsonString = JsonConvert.SerializeObject(nDict);
                        if (!string.IsNullOrEmpty(jsonString)) dict.Add(LOGICAL_URL_KEY, jsonString);
                    }
                } catch (Exception e) {
                    // A failure here is only logged and the URL is left out, so the rest of the
                    // message still encodes.
                    logger.Warn("Problem serializing logicalUrl {0} to JSON string due to {1}", logicalURLString, e.ToString());
                }
            }

            // JSON string encoding for Error
            if (Error != null) dict.Add(ERROR_KEY, Error.EncodeToJsonString());

            // The type is always written, as a number. A notification decoded without this key
            // keeps the default, Create (0).
            dict.Add(NOTIFICATION_TYPE_KEY, NotificationType);

            return EncodeWithCoder(dict);
        }

        override public string ToString() {
            return EncodeToJsonString();
        }

        // Protected methods -------------------------------
        override protected void InitWithCoder(Dictionary<string, object> dictionary) {

            object value;

            if (dictionary.TryGetValue(MESSAGE_KEY, out value)) this.Message = (string)value;
            if (dictionary.TryGetValue(GUID_KEY, out value)) this.GuidString = (string)value;
            if (dictionary.TryGetValue(SOURCE_ID_KEY, out value)) this.SourceId = (string)value;
            if (dictionary.TryGetValue(DESTINATION_ID_KEY, out value)) this.DestinationId = (string)value;
            // Content is kept expanded in memory, mirroring the compression in EncodeToJsonString.
            if (dictionary.TryGetValue(CONTENT_KEY, out value)) this.Content = Compression.GzipDecompress((string)value);
            if (dictionary.TryGetValue(LOGICAL_URL_KEY, out value)) {
                // The cast expects the string form written by EncodeToJsonString. A nested object
                // sent under this key fails here, outside the try below.
                string logicalUrl = (string)value;

                try {
                    // A parse error in the inner JSON is caught and logged, leaving LogicalUrl
                    // null. On success the same key is looked up inside the inner object.
                    var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(logicalUrl);
                    if (dict.GetType() == typeof(Dictionary<string, object>)) {

                        if (dict.TryGetValue(LOGICAL_URL_KEY, out value)) this.LogicalUrl = new Url((string)value);

                    }
                } catch (Exception e) {
                    logger.Warn("Problem de-serializing logicalUrl from {0} due to {1}", logicalUrl, e.ToString());
                }

            }

            if (dictionary.TryGetValue(ERROR_KEY, out value)) {
                // Json.NET returns a nested JSON object as a JObject, so both shapes are accepted.
                // An embedded object is turned into a dictionary for Error. A string, as
                // EncodeToJsonString writes it, goes to Error's string constructor.
                if (value.GetType() == typeof(JObject)) {
                    var json = (JObject)value;
                    this.Error = new Error(json.ToObject<Dictionary<string, object>>());
                } else {
                    this.Error = new Error((string)value);
                }
            }

            // As with AMPRequest.Type, a negative number throws and a number above 2 casts to an
            // undefined enum value.
            if (dictionary.TryGetValue(NOTIFICATION_TYPE_KEY, out value)) this.NotificationType = (MessageAMPNotification.Type)Convert.ToUInt32(value);
        }

        override protected String ClassName() {
            return typeof(MessageAMPNotification).Name;
        }

    } // MessageAMPNotification class definition

    /// <summary>
    /// Carries an AMPRequest from SourceId to DestinationId, with optional compressed content. The
    /// request itself travels as the JSON string from AMPRequest.EncodeToJsonString.
    /// </summary>
    public class MessageAMPRequest : ProtocolMessage {

        // Properties --------------------------------------
        public string SourceId { get; private set; }
        public string DestinationId { get; private set; }
        public string Content { get; private set; }

        public AMPRequest Request { get; private set; }
        public AMPRequest.Type RequestType {
            get {
                // With no Request, the getter reports Invalid instead of throwing.
                if (Request == null) return AMPRequest.Type.Invalid;
                else return Request.RequestType;
            }

            set {
                // Writes go through to the nested Request and are dropped without notice when
                // there is none. Setting RequestType on a message without a request has no effect.
                if (Request != null) Request.RequestType = value;
            }

        }
        public Elbenix.Kit.Url RequestUrl {
            get {
                // Like RequestType, this reads through to the nested Request and gives null
                // without one.
                if (Request != null) return Request.RequestUrl;
                else return null;
            }

            set {
                if (Request != null) Request.RequestUrl = value;
            }

        }

        // Public Constructors -----------------------------
        public MessageAMPRequest(string srcId, string dstId, string content, AMPRequest request) : base() {
            this.Message = "AMPRequest";
            this.SourceId = srcId;
            this.DestinationId = dstId;
            this.Content = content;

            // The caller's AMPRequest object is kept, not copied, so later changes to it show up
            // in this message's encoding.
            this.Request = request;
        }

        public MessageAMPRequest(byte[] jsonData) : base(jsonData) {
        }

        public MessageAMPRequest(string jsonString) : base(jsonString) {
        }

        // Public methods ----------------------------------
        public MessageAMPRequest Clone() {
            // The nested request is copied too, as RequestType and RequestUrl write through to it.
            var clone = (MessageAMPRequest)this.MemberwiseClone();
            if (Request != null) clone.Request = Request.Clone();
            return clone;
        }

        override public byte[] EncodeToJsonData() {
            return Encoding.UTF8.GetBytes(EncodeToJsonString());
        }

        override public string EncodeToJsonString() {

            var dict = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(Message)) dict.Add(MESSAGE_KEY, Message);
            if (!string.IsNullOrEmpty(GuidString)) dict.Add(GUID_KEY, GuidString);
            if (!string.IsNullOrEmpty(SourceId)) dict.Add(SOURCE_ID_KEY, SourceId);
            if (!string.IsNullOrEmpty(DestinationId)) dict.Add(DESTINATION_ID_KEY, DestinationId);
            if (!string.IsNullOrEmpty(Content)) {
                string compressedString = Compression.GzipCompress(Content);
                if (!string.IsNullOrEmpty(compressedString)) dict.Add(CONTENT_KEY, compressedString);
            }

            // The request is nested as a string, not an object, so the receiver parses it a second
            // time in AMPRequest's own constructor.
            if (Request != null) dict.Add(AMP_REQUEST_KEY, Request.EncodeToJsonString());

            return EncodeWithCoder(dict);
        }

        override public string ToString() {
            return EncodeToJsonString();
        }

        // Protected methods -------------------------------
        override protected void InitWithCoder(Dictionary<string, object> dictionary) {

            object value;

            if (dictionary.TryGetValue(MESSAGE_KEY, out value)) this.Message = (string)value;
            if (dictionary.TryGetValue(GUID_KEY, out value)) this.GuidString = (string)value;
            if (dictionary.TryGetValue(SOURCE_ID_KEY, out value)) this.SourceId = (string)value;
            if (dictionary.TryGetValue(DESTINATION_ID_KEY, out value)) this.DestinationId = (string)value;
            if (dictionary.TryGetValue(CONTENT_KEY, out value)) this.Content = Compression.GzipDecompress((string)value);

            // AMPRequest's string constructor does not throw on malformed JSON. A bad request
            // string still gives a non-null Request with default fields, so RequestType then
            // reports Create rather than Invalid.
            if (dictionary.TryGetValue(AMP_REQUEST_KEY, out value)) this.Request = new AMPRequest((string)value);

        }

        override protected String ClassName() {
            return base.ClassName();    
        }

    } // MessageAMPRequest class definition

    /// <summary>
    /// Answers a MessageAMPRequest with the same fields plus an optional Error, which has a public
    /// setter so it can be set after construction.
    /// </summary>
    public class MessageAMPResponse : ProtocolMessage {

        // Properties ------------------------------------
        public string SourceId { get; private set; }
        public string DestinationId { get; private set; }
        public string Content { get; private set; }

        public AMPRequest Request { get; private set; }
        public Elbenix.Kit.Error Error { get; set; }

        // Public Constructors ---------------------------
        public MessageAMPResponse(string srcId, string dstId, string content, AMPRequest request) : base() {
            this.Message = "AMPResponse";
            this.SourceId = srcId;
            this.DestinationId = dstId;
            this.Content = content;
            this.Request = request;
        }

        public MessageAMPResponse(byte[] jsonData) : base(jsonData) {
        }

        public MessageAMPResponse(string jsonString) : base(jsonString) {
        }

        // Public methods ----------------------------------
        public MessageAMPResponse Clone() {
            // Unlike MessageAMPRequest.Clone, this copy shares its Request and Error objects with
            // the original.
            return (MessageAMPResponse)this.MemberwiseClone();
        }

        override public byte[] EncodeToJsonData() {
            return Encoding.UTF8.GetBytes(EncodeToJsonString());
        }

        override public string EncodeToJsonString() {

            var dict = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(Message)) dict.Add(MESSAGE_KEY, Message);
            if (!string.IsNullOrEmpty(GuidString)) dict.Add(GUID_KEY, GuidString);
            if (!string.IsNullOrEmpty(SourceId)) dict.Add(SOURCE_ID_KEY, SourceId);
            if (!string.IsNullOrEmpty(DestinationId)) dict.Add(DESTINATION_ID_KEY, DestinationId);
            if (!string.IsNullOrEmpty(Content)) {
                string compressedString = Compression.GzipCompress(Content);
                if (!string.IsNullOrEmpty(compressedString)) dict.Add(CONTENT_KEY, compressedString);
            }

            if (Request != null) dict.Add(AMP_REQUEST_KEY, Request.EncodeToJsonString());
            // Error is nested as its own JSON string; InitWithCoder also accepts it as an embedded
            // object.
            if (Error != null) dict.Add(ERROR_KEY, Error.EncodeToJsonString());

            return EncodeWithCoder(dict);
        }

        override public string ToString() {
            return EncodeToJsonString();
        }

        // Protected methods -------------------------------
        override protected void InitWithCoder(Dictionary<string, object> dictionary) {

            object value;

            if (dictionary.TryGetValue(MESSAGE_KEY, out value)) this.Message = (string)value;
            if (dictionary.TryGetValue(GUID_KEY, out value)) this.GuidString = (string)value;
            if (dictionary.TryGetValue(SOURCE_ID_KEY, out value)) this.SourceId = (string)value;
            if (dictionary.TryGetValue(DESTINATION_ID_KEY, out value)) this.DestinationId = (string)value;
            if (dictionary.TryGetValue(CONTENT_KEY, out value)) this.Content = Compression.GzipDecompress((string)value);
            if (dictionary.TryGetValue(AMP_REQUEST_KEY, out value)) this.Request = new AMPRequest((string)value);
            // Same two-shape Error handling as in MessageAMPNotification.
            if (dictionary.TryGetValue(ERROR_KEY, out value)) {
                if (value.GetType() == typeof(JObject)) {
                    var json = (JObject)value;
                    this.Error = new Error(json.ToObject<Dictionary<string, object>>());
                } else {
                    this.Error = new Error((string)value);
                }
            }
        }

        override protected String ClassName() {
            return typeof(MessageAMPResponse).Name;
        }

    } // MessageAMPResponse class definition

    /// <summary>
    /// Carries only the source and destination ids; the message name is the whole signal.
    /// </summary>
    public class MessageCancelConnectionSwitch : ProtocolMessage {

        // Properties --------------------------------------
        public string SourceId { get; private set; }
        public string DestinationId { get; private set; }

        // Public Constructors -----------------------------
        public MessageCancelConnectionSwitch(string srcId, string dstId) : base() {
            this.Message = "CancelConnectionSwitch";
            this.SourceId = srcId;
            this.DestinationId = dstId;
        }

        public MessageCancelConnectionSwitch(byte[] jsonData) : base(jsonData) {
        }

        public MessageCancelConnectionSwitch(string jsonString) : base(jsonString) {
        }

        // Public methods ----------------------------------
        public MessageCancelConnectionSwitch Clone() {
            return (MessageCancelConnectionSwitch)this.MemberwiseClone();
        }

        override public byte[] EncodeToJsonData() {
            return Encoding.UTF8.GetBytes(EncodeToJsonString());
        }

        override public string EncodeToJsonString() {

            var dict = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(Message)) dict.Add(MESSAGE_KEY, Message);
            if (!string.IsNullOrEmpty(GuidString)) dict.Add(GUID_KEY, GuidString);
            if (!string.IsNullOrEmpty(SourceId)) dict.Add(SOURCE_ID_KEY, SourceId);
            if (!string.IsNullOrEmpty(DestinationId)) dict.Add(DESTINATION_ID_KEY, DestinationId);

            return EncodeWithCoder(dict);
        }

        override public string ToString() {
            return EncodeToJsonString();
        }

        // Protected methods -------------------------------
        override protected void InitWithCoder(Dictionary<string, object> dictionary) {

            object value;

            if (dictionary.TryGetValue(MESSAGE_KEY, out value)) this.Message = (string)value;
            if (dictionary.TryGetValue(GUID_KEY, out value)) this.GuidString = (string)value;
            if (dictionary.TryGetValue(SOURCE_ID_KEY, out value)) this.SourceId = (string)value;
            if (dictionary.TryGetValue(DESTINATION_ID_KEY, out value)) this.DestinationId = (string)value;
        }

        override protected String ClassName() {
            return typeof(MessageCancelConnectionSwitch).Name;
        }

    } // MessageCancelConnectionSwitch class definition

    /// <summary>
    /// Turns received JSON into the matching ProtocolMessage subclass and passes it, with a context
    /// from the caller, to a delegate. The static methods also work on their own; an instance only
    /// adds a stored prefix and the delegate.
    /// </summary>
    public class MessageDecoder {

        // Constants -------------------------------------------
        private static Logger logger = LogManager.GetLogger(typeof(MessageDecoder).Name);

        // Private variables -----------------------------------
        private IMessageDecoderDelegate decoderDelegate;
        /// <summary>
        /// A null or empty value here means ProtocolMessage.PREFIX is used.
        /// </summary>
        private string classPrefix;

        // Public static methods
        public static ProtocolMessage MessageFromJsonData(byte[] jsonData, string prefix) {
            // jsonData must not be null: Encoding.GetString throws on null, and this call sits
            // outside the try in MessageFromJsonString. Invalid UTF-8 bytes become replacement
            // characters, not errors.
            return MessageFromJsonString(Encoding.UTF8.GetString(jsonData), prefix);
        }

        public static ProtocolMessage MessageFromJsonString(string jsonString, string prefix) {

            // This stays empty when the key is missing. The name then ends in just the prefix,
            // that lookup normally fails, and null is returned.
            string message = string.Empty;

            try {

                // The JSON is parsed here only to find the class. The chosen class parses the same
                // string again in its constructor.
                var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonString);
                if (dict.GetType() == typeof(Dictionary<string, object>)) {

                    object value;
                    if (dict.TryGetValue(ProtocolMessage.MESSAGE_KEY, out value)) message = (string)value;

                    // The concrete class is found by name: namespace of ProtocolMessage, then the
                    // prefix, then the "message" field. With prefix "Message" and message
                    // "AMPRequest" this resolves to Elbenix.AirMount.Core.MessageAMPRequest, so
                    // each class's Message string must equal its class name minus the prefix, or
                    // decoding fails.
                    string typeName = string.Format("{0}.{1}{2}", typeof(ProtocolMessage).Namespace, prefix, message);
                    try {
                        // Type.GetType with a namespace-qualified name searches only the calling
                        // assembly and mscorlib, so message classes must be in MessageDecoder's
                        // assembly. An unknown name gives null, and CreateInstance then throws
                        // ArgumentNullException, which is caught below.
                        Type messageType = Type.GetType(typeName);
                        // CreateInstance picks the public constructor taking one string, so every
                        // message class needs one. The cast throws, and is caught, if the type
                        // found is not a ProtocolMessage.
                        return (ProtocolMessage)Activator.CreateInstance(messageType, new object[] { jsonString });
                    } catch (Exception e) {
                        logger.Warn("Problem creating Protocol Message class from string ({0}) due to {1}", jsonString, e.ToString());
                    }

                } else {
                    logger.Warn("Problem de-serializing Protocol Message from string ({0})", jsonString);
                }
            } catch (Exception e) {
                logger.Warn("Problem de-serializing Protocol Message from string ({0}) due to {1}", jsonString, e.ToString());
            }

            // Every failure path ends here with null; the reason appears only in the log.
            return null;
        }

        // Public methods ----------------------------------
        public MessageDecoder(string classPrefix, IMessageDecoderDelegate decoderDelegate) {
            this.classPrefix = classPrefix;
            this.decoderDelegate = decoderDelegate;
        }

        public bool DecodeJsonData(byte[] jsonData, object context ) {
            // With no prefix given, the classes' own prefix (ProtocolMessage.PREFIX) is used when
            // building the class name.
            var prefix = (string.IsNullOrEmpty(classPrefix)) ? ProtocolMessage.PREFIX : classPrefix;
            var message = MessageFromJsonData(jsonData, prefix);
            // False means either that decoding failed or that no delegate is set, and the caller
            // cannot tell which. Otherwise the delegate's own result is returned, with context
            // passed through unchanged.
            if (message == null) return false;
            else if (decoderDelegate != null) return decoderDelegate.MessageDecoderParsedMessage(this, message, context);
            else return false;
            
        }

    } // MessageDecoder class definition

    /// <summary>
    /// Reports a device's total and free storage, in bytes, to a peer.
    /// </summary>
    public class MessageDeviceProperty : ProtocolMessage {

        // Properties -----------------------------
        public string SourceId { get; private set; }
        public string DestinationId { get; private set; }
        public long TotalStorageInBytes { get; private set; }
        public long FreeStorageInBytes { get; private set; }

        // Public Constructors ---------------------
        public MessageDeviceProperty(string srcId, string dstId, long totalStorageInBytes, long freeStorageInBytes) : base() {
            this.Message = "DeviceProperty";
            this.SourceId = srcId;
            this.DestinationId = dstId;
            this.TotalStorageInBytes = totalStorageInBytes;
            this.FreeStorageInBytes = freeStorageInBytes;
        }

        public MessageDeviceProperty(byte[] jsonData) : base(jsonData) {
        }

        public MessageDeviceProperty(string jsonString) : base(jsonString) {
        }

        // Public methods ----------------------------------
        public MessageDeviceProperty Clone() {
            return (MessageDeviceProperty)this.MemberwiseClone();
        }

        override public byte[] EncodeToJsonData() {
            return Encoding.UTF8.GetBytes(EncodeToJsonString());
        }

        override public string EncodeToJsonString() {
            var dict = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(Message)) dict.Add(MESSAGE_KEY, Message);
            if (!string.IsNullOrEmpty(GuidString)) dict.Add(GUID_KEY, GuidString);
            if (!string.IsNullOrEmpty(SourceId)) dict.Add(SOURCE_ID_KEY, SourceId);
            if (!string.IsNullOrEmpty(DestinationId)) dict.Add(DESTINATION_ID_KEY, DestinationId);
            // Both counts are always written, so 0 is sent rather than left out. They come back
            // through Convert.ToInt64, so 64000000000 round-trips exactly.
            dict.Add(TOTAL_STORAGE_IN_BYTES_KEY, TotalStorageInBytes);
            dict.Add(FREE_STORAGE_IN_BYTES_KEY, FreeStorageInBytes);

            return EncodeWithCoder(dict);
        }

        override public string ToString() {
            return EncodeToJsonString();
        }

        // Protected methods -------------------------------
        override protected void InitWithCoder(Dictionary<string, object> dictionary) {
            object value;
            if (dictionary.TryGetValue(MESSAGE_KEY, out value)) this.Message = (string)value;
            if (dictionary.TryGetValue(GUID_KEY, out value)) this.GuidString = (string)value;
            if (dictionary.TryGetValue(SOURCE_ID_KEY, out value)) this.SourceId = (string)value;
            if (dictionary.TryGetValue(DESTINATION_ID_KEY, out value)) this.DestinationId = (string)value;
            if (dictionary.TryGetValue(TOTAL_STORAGE_IN_BYTES_KEY, out value)) this.TotalStorageInBytes = Convert.ToInt64(value);
            if (dictionary.TryGetValue(FREE_STORAGE_IN_BYTES_KEY, out value)) this.FreeStorageInBytes = Convert.ToInt64(value);
        }

        override protected String ClassName() {
            return typeof(MessageDeviceProperty).Name;
        }

    } // MessageDeviceProperty class definition

    /// <summary>
    /// Sends a content string, compressed as in the AMP messages, from SourceId to DestinationId
    /// under the FeatureDisable name.
    /// </summary>
    public class MessageFeatureDisable : ProtocolMessage {

        // Properties --------------------------------------
        public string SourceId { get; private set; }
        public string DestinationId { get; private set; }
        public string Content { get; private set; }

        // Public Constructors -----------------------------
        public MessageFeatureDisable(string srcId, string dstId, string content) : base() {
            this.Message = "FeatureDisable";
            this.SourceId = srcId;
            this.DestinationId = dstId;
            this.Content = content;
        }

        public MessageFeatureDisable(byte[] jsonData) : base(jsonData) {
        }

        public MessageFeatureDisable(string jsonString) : base(jsonString) {
        }

        // Public methods ----------------------------------
        public MessageFeatureDisable Clone() {
            return (MessageFeatureDisable)this.MemberwiseClone();
        }

        override public byte[] EncodeToJsonData() {
            return Encoding.UTF8.GetBytes(EncodeToJsonString());
        }

        override public string EncodeToJsonString() {

            var dict = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(Message)) dict.Add(MESSAGE_KEY, Message);
            if (!string.IsNullOrEmpty(GuidString)) dict.Add(GUID_KEY, GuidString);
            if (!string.IsNullOrEmpty(SourceId)) dict.Add(SOURCE_ID_KEY, SourceId);
            if (!string.IsNullOrEmpty(DestinationId)) dict.Add(DESTINATION_ID_KEY, DestinationId);
            if (!string.IsNullOrEmpty(Content)) {
                string compressedString = Compression.GzipCompress(Content);
                if (!string.IsNullOrEmpty(compressedString)) dict.Add(CONTENT_KEY, compressedString);
            }

            return EncodeWithCoder(dict);
        }

        override public string ToString() {
            return EncodeToJsonString();
        }

        // Protected methods -------------------------------
        override protected void InitWithCoder(Dictionary<string, object> dictionary) {

            object value;

            if (dictionary.TryGetValue(MESSAGE_KEY, out value)) this.Message = (string)value;
            if (dictionary.TryGetValue(GUID_KEY, out value)) this.GuidString = (string)value;
            if (dictionary.TryGetValue(SOURCE_ID_KEY, out value)) this.SourceId = (string)value;
            if (dictionary.TryGetValue(DESTINATION_ID_KEY, out value)) this.DestinationId = (string)value;
            if (dictionary.TryGetValue(CONTENT_KEY, out value)) this.Content = Compression.GzipDecompress((string)value);

        }

        override protected String ClassName() {
            return base.ClassName();
        }

    } // MessageFeatureDisable class definition

} // Elbenix.AirMount.Core namespace
