// Replaces the maker's Elbenix.Kit library: only the members AirMount calls.
using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elbenix.Kit
{
	/// <summary>
	/// What may be done with a file or folder on a device.
	/// </summary>
	[Flags]
	public enum FilesystemPermission : uint
	{
		None = 0,
		FilesystemPermissionNone = 0,
		ReadAccess = 1,
		DirectoryAdd = 2,
		FileAdd = 4,
		Delete = 8,
		Rename = 16,
		FileEdit = 32,
		FileMove = 64
	}

	/// <summary>
	/// The description of one file or folder exchanged with a device as JSON: lowerCamel keys,
	/// dates as Unix seconds, enums as numbers; keys of unset fields are left out.
	/// </summary>
	public class FileMetadata
	{
		public enum StatusType
		{
			NoStatus = 0,
			CreateStatus,
			UpdateStatus,
			DeleteStatus
		}

		public FileMetadata()
		{
		}

		/// <summary>
		/// Reads the fields from JSON; bad or missing JSON leaves every field unset.
		/// </summary>
		public FileMetadata(string json)
		{
			if (string.IsNullOrEmpty(json))
				return;
			try
			{
				var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
				var obj = JsonConvert.DeserializeObject<JObject>(json, settings);
				if (obj == null)
					return;

				Identifier = (string)obj["identifier"];
				ResourcePath = (string)obj["resourcePath"];
				Hostname = (string)obj["hostname"];
				var creation = (double?)obj["creationDate"];
				if (creation.HasValue)
					CreationDate = Utils.DateTimeFromUnixTimestamp(creation.Value);
				var modification = (double?)obj["modificationDate"];
				if (modification.HasValue)
					ModificationDate = Utils.DateTimeFromUnixTimestamp(modification.Value);
				FileSize = (long?)obj["fileSize"] ?? 0;
				Permission = (FilesystemPermission)((uint?)obj["permission"] ?? 0);
				Status = (StatusType)((int?)obj["status"] ?? 0);
			}
			catch (Exception)
			{
				// Unreadable JSON or a value of the wrong type: nothing is kept.
				Identifier = ResourcePath = Hostname = null;
				CreationDate = ModificationDate = default(DateTime);
				FileSize = 0;
				Permission = FilesystemPermission.None;
				Status = StatusType.NoStatus;
			}
		}

		public FileMetadata(byte[] jsonData)
			: this(jsonData == null ? null : Encoding.UTF8.GetString(jsonData))
		{
		}

		public string Identifier { get; set; }
		public string ResourcePath { get; set; }
		public string Hostname { get; set; }
		public DateTime CreationDate { get; set; }
		public DateTime ModificationDate { get; set; }
		public long FileSize { get; set; }
		public FilesystemPermission Permission { get; set; }
		public StatusType Status { get; set; }

		/// <summary>
		/// The resource path with '\' for '/', end separators kept.
		/// </summary>
		public string WindowsResourcePath
		{
			get { return ResourcePath == null ? null : ResourcePath.Replace('/', '\\'); }
		}

		public string JsonString
		{
			get
			{
				var obj = new JObject();
				if (Identifier != null)
					obj["identifier"] = Identifier;
				if (ResourcePath != null)
					obj["resourcePath"] = ResourcePath;
				if (Hostname != null)
					obj["hostname"] = Hostname;
				if (CreationDate != default(DateTime))
					obj["creationDate"] = Utils.UnixTimestampFromDateTime(CreationDate);
				if (ModificationDate != default(DateTime))
					obj["modificationDate"] = Utils.UnixTimestampFromDateTime(ModificationDate);
				obj["fileSize"] = FileSize;
				obj["permission"] = (uint)Permission;
				obj["status"] = (int)Status;
				return obj.ToString(Formatting.None);
			}
		}

		public byte[] JsonData
		{
			get { return Encoding.UTF8.GetBytes(JsonString); }
		}
	}
}
