// Replaces the maker's Elbenix.Kit library: only the members AirMount calls.
using System.Collections.Generic;
using System.Text;

namespace Elbenix.Kit
{
	/// <summary>
	/// A URL string kept exactly as given, with its parts read on demand.
	/// </summary>
	public class Url
	{
		readonly string value;

		public Url(string url)
		{
			value = url ?? string.Empty;
		}

		/// <summary>
		/// The percent-decoded path: after "scheme://authority" when there is a scheme, else
		/// everything before the query.
		/// </summary>
		public string Path
		{
			get { return UrlEncoding.Decode(RawPath); }
		}

		/// <summary>
		/// The text between "scheme://" and the path or query; empty without a scheme.
		/// </summary>
		internal string RawAuthority
		{
			get
			{
				int start = AuthorityStart();
				return start < 0 ? string.Empty : value.Substring(start, AuthorityEnd(start) - start);
			}
		}

		internal string RawPath
		{
			get
			{
				int start = AuthorityStart();
				start = start < 0 ? 0 : AuthorityEnd(start);
				return value.Substring(start, QueryStart() - start);
			}
		}

		/// <summary>
		/// The query as name/value pairs, each percent-decoded; a later name replaces an earlier one.
		/// </summary>
		internal Dictionary<string, string> QueryItems()
		{
			var items = new Dictionary<string, string>();
			int start = QueryStart();
			if (start >= value.Length)
				return items;

			foreach (var pair in value.Substring(start + 1).Split('&'))
			{
				if (pair.Length == 0)
					continue;
				int equals = pair.IndexOf('=');
				var name = equals < 0 ? pair : pair.Substring(0, equals);
				var item = equals < 0 ? string.Empty : pair.Substring(equals + 1);
				items[UrlEncoding.Decode(name)] = UrlEncoding.Decode(item);
			}
			return items;
		}

		public override string ToString()
		{
			return value;
		}

		int QueryStart()
		{
			int index = value.IndexOf('?');
			return index < 0 ? value.Length : index;
		}

		int AuthorityStart()
		{
			// A scheme is a non-empty run without '/' before "://", ahead of any query.
			int index = value.IndexOf("://", System.StringComparison.Ordinal);
			if (index <= 0 || index > QueryStart() || value.IndexOf('/', 0, index) >= 0)
				return -1;
			return index + 3;
		}

		int AuthorityEnd(int start)
		{
			int end = QueryStart();
			int slash = value.IndexOf('/', start);
			return slash >= 0 && slash < end ? slash : end;
		}
	}

	/// <summary>
	/// Percent-encoding over UTF-8 bytes (RFC 3986).
	/// </summary>
	internal static class UrlEncoding
	{
		/// <summary>
		/// Encodes every byte except the unreserved characters, and '/' when keepSlash is set.
		/// </summary>
		internal static string Encode(string text, bool keepSlash)
		{
			var builder = new StringBuilder();
			foreach (byte b in Encoding.UTF8.GetBytes(text))
			{
				char c = (char)b;
				if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ||
					c == '-' || c == '.' || c == '_' || c == '~' || (keepSlash && c == '/'))
					builder.Append(c);
				else
					builder.Append('%').Append(b.ToString("X2"));
			}
			return builder.ToString();
		}

		/// <summary>
		/// Decodes each valid %XX to its byte; everything else is taken as written.
		/// </summary>
		internal static string Decode(string text)
		{
			if (text.IndexOf('%') < 0)
				return text;

			var bytes = new List<byte>();
			for (int i = 0; i < text.Length; i++)
			{
				if (text[i] == '%' && i + 2 < text.Length && IsHex(text[i + 1]) && IsHex(text[i + 2]))
				{
					bytes.Add(System.Convert.ToByte(text.Substring(i + 1, 2), 16));
					i += 2;
				}
				else
				{
					int length = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]) ? 2 : 1;
					bytes.AddRange(Encoding.UTF8.GetBytes(text.Substring(i, length)));
					i += length - 1;
				}
			}
			return Encoding.UTF8.GetString(bytes.ToArray());
		}

		static bool IsHex(char c)
		{
			return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
		}
	}
}
