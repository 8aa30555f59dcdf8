// Replaces the maker's Elbenix.Kit library: only the members AirMount calls.
//
// Logical URL format:
//
//   amfs://<identifier><resourcePath>?session=<id>&host=<name>&offset=<n>&length=<n>&size=<n>
//          &thumbnail=1&exchange=1&width=<w>&height=<h>&mode=<m>
//
// - Every value is percent-encoded over UTF-8 (all but A-Z a-z 0-9 - . _ ~); the resource path
//   keeps its '/' separators, so "/DCIM/a b.jpg" of "x/1" reads "amfs://x%2F1/DCIM/a%20b.jpg".
// - A query item is written only when its field is set: strings when not null, numbers when not
//   0, flags when true, width/height (floats, round-trip form) and mode when an image size was
//   set. Missing items read as null, 0 or false. Names may come in any order.
// - An empty identifier is written as "id=" (no authority); a resource path that is empty or does
//   not start with '/' is written as "path=<value>" with an empty URL path. When present, these
//   items win over the authority and the URL path.
// - The scheme is not checked. A string with no "scheme://" is read as a resource path followed
//   by the optional query.
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Elbenix.Kit
{
	/// <summary>
	/// A width and height in points.
	/// </summary>
	public struct CGSize
	{
		public CGSize(float width, float height)
		{
			Width = width;
			Height = height;
		}

		internal float Width { get; }
		internal float Height { get; }
	}

	/// <summary>
	/// Builds and reads the logical URL naming a file on a device and the request made on it.
	/// </summary>
	public class LogicalUrlCoder
	{
		const string Scheme = "amfs://";

		public enum ImageModeType
		{
			ImageModeAspectFit
		}

		CGSize imageSize;
		bool hasImageSize;

		public LogicalUrlCoder()
		{
		}

		public LogicalUrlCoder(Url url)
		{
			if (url == null)
				return;

			var items = url.QueryItems();
			string item;

			Identifier = items.TryGetValue("id", out item) ? item : NullIfEmpty(UrlEncoding.Decode(url.RawAuthority));
			ResourcePath = items.TryGetValue("path", out item) ? item : NullIfEmpty(UrlEncoding.Decode(url.RawPath));
			SessionId = items.TryGetValue("session", out item) ? item : null;
			Hostname = items.TryGetValue("host", out item) ? item : null;
			Offset = ReadLong(items, "offset");
			Length = ReadLong(items, "length");
			FileSize = ReadLong(items, "size");
			ThumbnailRequest = ReadFlag(items, "thumbnail");
			ExchangeRequest = ReadFlag(items, "exchange");
			ImageMode = (ImageModeType)ReadLong(items, "mode");
			if (items.ContainsKey("width") || items.ContainsKey("height"))
				ImageSize = new CGSize(ReadFloat(items, "width"), ReadFloat(items, "height"));
		}

		public string Identifier { get; set; }
		public string ResourcePath { get; set; }
		public string SessionId { get; set; }
		public string Hostname { get; set; }
		public long Offset { get; set; }
		public long Length { get; set; }
		public long FileSize { get; set; }
		public bool ThumbnailRequest { get; set; }
		public bool ExchangeRequest { get; set; }
		public ImageModeType ImageMode { get; set; }

		public CGSize ImageSize
		{
			get { return imageSize; }
			set
			{
				imageSize = value;
				hasImageSize = true;
			}
		}

		/// <summary>
		/// True when the resource path ends with '/'.
		/// </summary>
		public bool IsDirectory
		{
			get { return ResourcePath != null && ResourcePath.EndsWith("/"); }
		}

		/// <summary>
		/// True only when an image size was set or read.
		/// </summary>
		public bool HasImageSize()
		{
			return hasImageSize;
		}

		/// <summary>
		/// A new URL encoding the current fields.
		/// </summary>
		public Url Url
		{
			get
			{
				var url = new StringBuilder(Scheme);
				var query = new List<string>();

				if (Identifier == string.Empty)
					query.Add("id=");
				else if (Identifier != null)
					url.Append(UrlEncoding.Encode(Identifier, false));

				if (ResourcePath != null && ResourcePath.StartsWith("/"))
					url.Append(UrlEncoding.Encode(ResourcePath, true));
				else if (ResourcePath != null)
					query.Add("path=" + UrlEncoding.Encode(ResourcePath, false));

				if (SessionId != null)
					query.Add("session=" + UrlEncoding.Encode(SessionId, false));
				if (Hostname != null)
					query.Add("host=" + UrlEncoding.Encode(Hostname, false));
				if (Offset != 0)
					query.Add("offset=" + Offset.ToString(CultureInfo.InvariantCulture));
				if (Length != 0)
					query.Add("length=" + Length.ToString(CultureInfo.InvariantCulture));
				if (FileSize != 0)
					query.Add("size=" + FileSize.ToString(CultureInfo.InvariantCulture));
				if (ThumbnailRequest)
					query.Add("thumbnail=1");
				if (ExchangeRequest)
					query.Add("exchange=1");
				if (hasImageSize)
				{
					query.Add("width=" + imageSize.Width.ToString("R", CultureInfo.InvariantCulture));
					query.Add("height=" + imageSize.Height.ToString("R", CultureInfo.InvariantCulture));
				}
				if (hasImageSize || ImageMode != 0)
					query.Add("mode=" + ((long)ImageMode).ToString(CultureInfo.InvariantCulture));

				if (query.Count > 0)
					url.Append('?').Append(string.Join("&", query));
				return new Url(url.ToString());
			}
		}

		static string NullIfEmpty(string text)
		{
			return text.Length == 0 ? null : text;
		}

		static long ReadLong(Dictionary<string, string> items, string name)
		{
			string item;
			long number;
			if (items.TryGetValue(name, out item) && long.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
				return number;
			return 0;
		}

		static float ReadFloat(Dictionary<string, string> items, string name)
		{
			string item;
			float number;
			if (items.TryGetValue(name, out item) && float.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
				return number;
			return 0;
		}

		static bool ReadFlag(Dictionary<string, string> items, string name)
		{
			string item;
			return items.TryGetValue(name, out item) && (item == "1" || item.ToLowerInvariant() == "true");
		}
	}
}
