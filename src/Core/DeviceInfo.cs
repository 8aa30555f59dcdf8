namespace Elbenix.AirMount.Core
{
	using Elbenix.Kit;
	using Elbenix.PeerNetwork;
	using Newtonsoft.Json;
	using NLog;
	using System;
	using System.Collections.Generic;
	using System.Text;

	/// <summary>
	/// Encapsulates device information used by Mobile Connect app
	/// </summary>
	[Serializable()]
	public class DeviceInfo
	{
		/// <summary>
		/// Device last connection status
		/// </summary>
		public enum LastConnection : int
		{
			/// <summary>
			/// Zero is the default, so a DeviceInfo that is never given a state, or whose JSON
			/// lacks the key, reads as invalid.
			/// </summary>
			LastConnectionInvalid = 0,
			LastConnectionValidOverWiFi = 1,
			LastConnectionValidOverUSB = 2
		}
		/// <summary>
		/// Counted in UTF-16 chars, not bytes; the identifier and the one-char platform code use
		/// part of it and the display name gets the rest.
		/// </summary>
		private const uint ADVERTISED_NAME_MAX_LENGTH = 63;
		private static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(DeviceInfo).Name);
		private const string IDENTIFIER_KEY = "identifier";
		private const string PLATFORM_CODE_KEY = "platformCode";
		private const string DISPLAY_NAME_KEY = "displayName";
		private const string PEER_ID_KEY = "peerID";
		private const string NEARBY_KEY = "nearby";
		private const string CLOUD_KEY = "cloud";
		private const string OWN_KEY = "own";
		private const string DEVICE_CODE_KEY = "deviceCode";
		private const string LAST_CONNECTION_KEY = "lastConnection";

		/// <summary>
		/// This is an ID we generate. It is normally in Base64 string format, but does not have to
		/// be. This ID should be unique for each device.
		/// </summary>
		public string Identifier { get; set; }

		/// <summary>
		/// Gets us the UUID from the string "Identifier" property, which is supposed to be
		/// a Base64 representation of a UUID object.
		/// </summary>
		public string Uuid
		{
			get
			{
				// Without this guard an empty identifier would go to UuidFromBase64UuidString,
				// which then returns a fresh random GUID on every read.
				if (string.IsNullOrEmpty(Identifier))
					return string.Empty;
				else
					return UuidFromBase64UuidString(Identifier).ToString();
			}
		}

		/// <summary>
		/// Constructs the name that ought to be advertised
		/// </summary>
		public string AdvertisedName
		{
			get
			{
				// All three parts are required; if any is missing the name is empty, and Equals
				// and GetHashCode then group every such device together.
				if (string.IsNullOrEmpty(Identifier))
					return string.Empty;
				else if (string.IsNullOrEmpty(PlatformCode))
					return string.Empty;
				else if (string.IsNullOrEmpty(DisplayName))
					return string.Empty;
				else
				{
					// No separators: the parsers below split on position, assuming the identifier
					// is exactly as long as NewBase64UuidString() and the code is one char.
					var name = string.Format("{0}{1}{2}", Identifier, PlatformCode, DisplayName);

					// can only be at most 63
					return name.Length > ADVERTISED_NAME_MAX_LENGTH ? name.Substring(0, (int)ADVERTISED_NAME_MAX_LENGTH) : name;
				}
			}
		}

		/// <summary>
		/// This is the platform code. It is to be included in the advertised name.
		/// This property is normally a single Unicode character.
		/// If there isn't a platform code, it should be a null/empty string
		/// (e.g. "", instead of "\0")
		/// If the platform code is not set, the device validation would fail!
		/// </summary>
		public string PlatformCode { get; set; }


		/// <summary>
		/// The display name
		/// </summary>
		public string DisplayName { get; set; }

		/// <summary>
		/// The device code. Must conform to format specified by Amazon Device Messaging, i.e.
		/// [A-Za-z0-9_.-]{1,128}
		/// </summary>
		public string DeviceCode { get; set; }

		/// <summary>
		/// The version number of the operating system
		/// </summary>
		public string OSVersion { get; set; }

		/// <summary>
		/// Peer ID as per Peer Network
		/// </summary>
		public PeerID PeerId { get; set; }

		/// <summary>
		/// Apple Contact ID
		/// </summary>
		public object ContactId { get; set; }

		/// <summary>
		/// Last connection state
		/// </summary>
		public LastConnection LastConnectionState { get; set; }

		/// <summary>
		/// If the device can be established with a nearby connection (e.g. Wi-Fi P2P, LAN, Bluetooth, etc)
		/// </summary>
		public bool Nearby { get; set; }

		/// <summary>
		/// If the device is registered under the same Airfinder (or iCloud) account
		/// </summary>
		public bool Cloud { get; set; }

		/// <summary>
		/// If the device is ours, registered under the same account
		/// </summary>
		public bool Own { get; set; }

		/// <summary>
		/// If this device is degraded, can only used as a VC connection
		/// </summary>
		public bool Degraded { get; set; }

		/// <summary>
		/// If the device is found in both "new" list and "inuse" list
		/// </summary>
		public bool Duplicate { get; set; }

		/// <summary>
		/// If the device has been found either thru nearby WiFi or USB
		/// </summary>
		public bool Found
		{
			// Degraded devices are excluded even when nearby, so Found can be false while Nearby
			// is true.
			get
			{
				return Nearby && !Degraded;
			}
		}

		/// <summary>
		/// Used to determine if this device has been established with an AIR connection
		/// </summary>
		public bool Connected
		{
			get
			{
				// Only presence is checked; a PeerID that fails to parse, or one read back from
				// JSON, still counts as connected.
				return (PeerId != null);
			}
		}

		/// <summary>
		/// Returns a new base64 UUID String
		/// </summary>
		/// <returns>The new UUID string.</returns>
		public static string NewBase64UuidString()
		{
			return Guid.NewGuid().Base64String();
		}

		/// <summary>
		/// Returns the base64 string from non-Base64 UUID string
		/// </summary>
		/// <param name="uuid">The UUID in regular string format.</param>
		/// <returns>The Base64 UUID string.</returns>
		public static string Base64UuidStringFromUuid(string uuid)
		{
			return new Guid(uuid).Base64String();
		}

		/// <summary>
		/// Constructs an Uuid object from a Base64 Uuid string format
		/// </summary>
		/// <param name="base64String">A Base64 uuid string.</param>
		/// <returns>The UUID.</returns>
		public static Guid UuidFromBase64UuidString(string base64String)
		{
			// A null here makes the call below return a random GUID instead of throwing, so two
			// reads of a bad identifier never match.
			byte[] decodedBytes = base64String.Base64Decoded();

			if (decodedBytes != null)
			{
				// The Guid byte constructor throws unless exactly 16 bytes are given; a valid
				// Base64 string of another length is not caught here.
				return new Guid(decodedBytes);
			}
			else
			{
				logger.Warn("Problem creating UUID object from Base64 string ({0}). A new UUID will be created", base64String);
				return Guid.NewGuid();
			}
		}

		/// <summary>
		/// Gets the identifier from advertised name.
		/// </summary>
		/// <returns>The identifier from advertised name.</returns>
		/// <param name="advertisedName">Advertised name.</param>
		public static string IdentifierFromAdvertisedName(string advertisedName)
		{
			var identifierFromAdvertisedName = string.Empty;

			try
			{
				// The length is measured from a freshly made GUID string on each call, so it
				// tracks whatever Base64String() produces.
				var length = NewBase64UuidString().Length;
				var advertisedNameLength = (uint)advertisedName.Length;

				// Strictly greater: a name of exactly identifier length, with no platform code or
				// display name, gives an empty result.
				if (advertisedNameLength > length)
					identifierFromAdvertisedName = advertisedName.Substring(0, length);
				else
					return string.Empty;
			}
			catch (Exception e)
			{
				identifierFromAdvertisedName = string.Empty;
				logger.Warn("Problem getting identifier from advertised name ({0}) due to {1}", advertisedName, e.Message);
			}

			return identifierFromAdvertisedName;
		}

		/// <summary>
		/// Gets the platform code from advertised name.
		/// </summary>
		/// <returns>The platform code from advertised name.</returns>
		/// <param name="advertisedName">Advertised name.</param>
		public static string PlatformCodeFromAdvertisedName(string advertisedName)
		{
			var platformCode = string.Empty;

			try
			{
				var length = NewBase64UuidString().Length;
				var codeLength = 1;

				// Requires at least one display-name char after the code, so a name with only
				// identifier and code returns empty here.
				if (advertisedName.Length > (length + codeLength))
					platformCode = advertisedName.Substring(length, codeLength);
				else
					return string.Empty;
			}
			catch (Exception e)
			{
				platformCode = string.Empty;
				logger.Warn("Problem getting platform code from advertised name ({0}) due to {1}", advertisedName, e.Message);
			}

			return platformCode;
		}

		/// <summary>
		/// Gets the display name from advertised name.
		/// </summary>
		/// <returns>The display name from advertised name.</returns>
		/// <param name="advertisedName">Advertised name.</param>
		public static string DisplayNameFromAdvertisedName(string advertisedName)
		{
			var displayname = string.Empty;

			try
			{
				var length = NewBase64UuidString().Length;
				var codeLength = 1;
				if (advertisedName.Length > (length + codeLength))
				{
					// The display name is whatever is left after the identifier and the one-char
					// code, and may be cut short by the 63-char limit.
					var remainingLength = advertisedName.Length - length - codeLength;
					displayname = advertisedName.Substring(length + codeLength, remainingLength);
				}
				else
					return string.Empty;
			}
			catch (Exception e)
			{
				displayname = string.Empty;
				logger.Warn("Problem getting display name from advertised name ({0}) due to {1}", advertisedName, e.Message);
			}

			return displayname;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DeviceInfo"/> class.
		/// </summary>
		public DeviceInfo()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DeviceInfo"/> class.
		/// </summary>
		/// <param name="jsonData">Data containing bytes in UTF8 format in JSON encoding.</param>
		public DeviceInfo(byte[] jsonData)
		{
			try
			{
				// A null array throws here and is caught below, leaving every property at its
				// default.
				string jsonString = Encoding.UTF8.GetString(jsonData);
				if (!string.IsNullOrEmpty(jsonString))
				{
					if (!SetupWithJsonString(jsonString))
						logger.Warn("Problem de-serializing JSON data in DeviceInfo: {0}", jsonString);
				}
				else
				{
					logger.Warn("Problem de-serializing JSON data in DeviceInfo as the string is null/empty");
				}
			}
			catch (Exception e)
			{
				logger.Warn("Problem de-serializing JSON data in DeviceInfo due to {0}", e.Message);
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DeviceInfo"/> class.
		/// </summary>
		/// <param name="jsonString">A string in JSON encoded format.</param>
		public DeviceInfo(string jsonString)
		{
			if (!string.IsNullOrEmpty(jsonString))
			{
				if (!SetupWithJsonString(jsonString))
					logger.Warn("Problem de-serializing JSON string in DeviceInfo: {0}", jsonString);
			}
			else
			{
				logger.Warn("Problem de-serializing JSON string in DeviceInfo as the string is null/empty");
			}
		}

		/// <summary>
		/// Create a clone.
		/// </summary>
		/// <returns>The clone.</returns>
		public virtual DeviceInfo Clone()
		{
			// Shallow copy: PeerId and ContactId are shared with the original, while strings and
			// value fields are separate.
			return (DeviceInfo)MemberwiseClone();
		}

		/// <summary>
		/// Encodes the current object DeviceInfo into a set of bytes in JSON format
		/// </summary>
		/// <returns>Data containing bytes in UTF8 format in JSON encoding.</returns>
		public byte[] EncodeToJsonData()
		{
			return Encoding.UTF8.GetBytes(EncodeToJsonString());
		}

		/// <summary>
		/// Encodes the current object DeviceInfo into a set of bytes in JSON format.
		/// </summary>
		/// <returns>The encoded JSON string.</returns>
		public string EncodeToJsonString()
		{
			var dict = new Dictionary<string, object>();

			// Empty strings are left out, not written as "", so a round trip turns "" into null.
			if (!string.IsNullOrEmpty(this.Identifier))
				dict.Add(IDENTIFIER_KEY, this.Identifier);

			if (!string.IsNullOrEmpty(this.PlatformCode))
				dict.Add(PLATFORM_CODE_KEY, this.PlatformCode);

			if (!string.IsNullOrEmpty(this.DisplayName))
				dict.Add(DISPLAY_NAME_KEY, this.DisplayName);

			if (this.PeerId != null)
			{
				var peerString = this.PeerId.EncodeToJsonString();
				if (!string.IsNullOrEmpty(peerString))
					dict.Add(PEER_ID_KEY, peerString);
			}

			// These flags are always written, even when false, so a reader can tell false from
			// absent.
			dict.Add(NEARBY_KEY, this.Nearby);

			dict.Add(CLOUD_KEY, this.Cloud);

			dict.Add(OWN_KEY, this.Own);

			if (!string.IsNullOrEmpty(this.DeviceCode))
				dict.Add(DEVICE_CODE_KEY, this.DeviceCode);

			// The enum is serialized as its number, which SetupWithJsonString expects when it
			// reads it back.
			dict.Add(LAST_CONNECTION_KEY, this.LastConnectionState);

			var jsonString = JsonConvert.SerializeObject(dict);

			logger.Debug("Device Info JSON => {0}", jsonString);
			return jsonString;
		}

		/// <summary>
		/// Sets the info from advertised name.
		/// </summary>
		/// <param name="advertisedName">Advertised name.</param>
		public void SetInfoFromAdvertisedName(string advertisedName)
		{
			try
			{
				// Unlike the static helpers there is no length check; a short name throws, gets
				// logged, and leaves all three fields unchanged because they are only set at the
				// end.
				var uuidLength = NewBase64UuidString().Length;

				// setting the identifier
				var identifier = advertisedName.Substring(0, uuidLength);

				// setting the platform code
				var platformCode = advertisedName.Substring(uuidLength, 1);

				// setting the advertised name
				int remLength = advertisedName.Length - uuidLength - 1;
				var displayName = advertisedName.Substring(uuidLength + 1, remLength);

				// Assigned only after every Substring succeeded, so a failure never leaves a
				// half-updated device.
				this.Identifier = identifier;
				this.PlatformCode = platformCode;
				this.DisplayName = displayName;
			}
			catch (Exception e)
			{
				logger.Warn("Problem setting device info from advertised name due to {0}", e.Message);
			}
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents the current <see cref="DeviceInfo"/>.
		/// </summary>
		/// <returns>A <see cref="System.String"/> that represents the current <see cref="DeviceInfo"/>.</returns>
		public override string ToString()
		{
			return new Dictionary<string, string>
			{
				{ DISPLAY_NAME_KEY, DisplayName == null ? string.Empty : this.DisplayName },
				{ PLATFORM_CODE_KEY, PlatformCode == null ? string.Empty : this.PlatformCode },
				{ NEARBY_KEY, this.Nearby.ToString() },
				{ LAST_CONNECTION_KEY, this.LastConnectionState.ToString() }
			}.PrettyPrint();
		}

		/// <summary>
		/// Determines whether the specified <see cref="object"/> is equal to the current <see cref="DeviceInfo"/>.
		/// </summary>
		/// <param name="obj">The <see cref="object"/> to compare with the current <see cref="DeviceInfo"/>.</param>
		/// <returns>
		/// <c>true</c> if the specified <see cref="object"/> is equal to the current <see cref="DeviceInfo"/>; otherwise, <c>false</c>.
		/// </returns>
		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			var compareAgainst = obj as DeviceInfo;

			if (compareAgainst == null)
				return false;

			// Identity is the advertised name alone; flags, PeerId and DeviceCode do not take part
			// in equality.
			return compareAgainst.AdvertisedName.Equals(this.AdvertisedName);
		}

		/// <summary>
		/// Serves as a hash function for a <see cref="DeviceInfo"/> object.
		/// </summary>
		/// <returns>A hash code for this instance that is suitable for use in hashing algorithms and data structures such as a hash table.</returns>
		public override int GetHashCode()
		{
			// Keeps to the Equals rule: devices with an empty advertised name are all equal and
			// all hash to 0.
			var an = AdvertisedName;
			if (string.IsNullOrEmpty(an))
				return 0;
			return an.GetHashCode();
		}

		private bool SetupWithJsonString(string jsonString)
		{
			// A JSON array or scalar throws here instead of reaching the else branch; the byte[]
			// constructor catches it, the string constructor does not.
			var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonString);
			if (dict.GetType() == typeof(Dictionary<string, object>))
			{
				object value;
				// Direct casts: a key present with a non-string JSON value throws, and fields
				// already set stay as they are.
				if (dict.TryGetValue(IDENTIFIER_KEY, out value))
					this.Identifier = (string)value;

				if (dict.TryGetValue(PLATFORM_CODE_KEY, out value))
					this.PlatformCode = (string)value;

				if (dict.TryGetValue(DISPLAY_NAME_KEY, out value))
					this.DisplayName = (string)value;

				if (dict.TryGetValue(PEER_ID_KEY, out value))
				{
					this.PeerId = new PeerID((string)value);
				}

				if (dict.TryGetValue(NEARBY_KEY, out value))
					this.Nearby = Convert.ToBoolean(value);

				if (dict.TryGetValue(CLOUD_KEY, out value))
					this.Cloud = Convert.ToBoolean(value);

				if (dict.TryGetValue(OWN_KEY, out value))
					this.Own = Convert.ToBoolean(value);

				if (dict.TryGetValue(DEVICE_CODE_KEY, out value))
					this.DeviceCode = (string)value;

				if (dict.TryGetValue(LAST_CONNECTION_KEY, out value))
					this.LastConnectionState = (LastConnection)(int)Convert.ToUInt32(value);

				return true;
			}
			else
				return false;
		}
	}
}
