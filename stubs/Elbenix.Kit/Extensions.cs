// Replaces the maker's Elbenix.Kit library: only the members AirMount calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Elbenix.Kit
{
	/// <summary>
	/// Extension methods. The path methods take both '\' and '/' as separators and return null for
	/// a null path.
	/// </summary>
	public static class KitExtensions
	{
		static readonly char[] Separators = { '\\', '/' };

		/// <summary>
		/// Adds or replaces the value under the key; a null value removes the key.
		/// </summary>
		public static void Set<K, V>(this IDictionary<K, V> dictionary, K key, V value)
		{
			if (value == null)
				dictionary.Remove(key);
			else
				dictionary[key] = value;
		}

		/// <summary>
		/// Log text such as "{a: 1, b: [x, y]}".
		/// </summary>
		public static string PrettyPrint<K, V>(this IDictionary<K, V> dictionary)
		{
			if (dictionary == null)
				return "null";
			return "{" + string.Join(", ", dictionary.Select(e => Describe(e.Key) + ": " + Describe(e.Value))) + "}";
		}

		/// <summary>
		/// Log text such as "[a, b]".
		/// </summary>
		public static string PrettyPrint<T>(this IEnumerable<T> items)
		{
			return Describe(items);
		}

		/// <summary>
		/// Standard padded base64 of the 16 bytes of the Guid.
		/// </summary>
		public static string Base64String(this Guid guid)
		{
			return Convert.ToBase64String(guid.ToByteArray());
		}

		/// <summary>
		/// The bytes of a base64 string, or null when it is not base64.
		/// </summary>
		public static byte[] Base64Decoded(this string text)
		{
			if (text == null)
				return null;
			try
			{
				return Convert.FromBase64String(text);
			}
			catch (FormatException)
			{
				return null;
			}
		}

		/// <summary>
		/// SHA-1 of the UTF-8 bytes of the string.
		/// </summary>
		public static byte[] SHA1Data(this string text)
		{
			return Encoding.UTF8.GetBytes(text).SHA1Data();
		}

		public static byte[] SHA1Data(this byte[] data)
		{
			using (var sha1 = SHA1.Create())
			{
				return sha1.ComputeHash(data);
			}
		}

		/// <summary>
		/// Lower-case hexadecimal of the bytes.
		/// </summary>
		public static string HexDigest(this byte[] data)
		{
			var builder = new StringBuilder(data.Length * 2);
			foreach (var b in data)
				builder.Append(b.ToString("x2"));
			return builder.ToString();
		}

		/// <summary>
		/// True when the object's type has a public property of that name.
		/// </summary>
		public static bool HasProperty(this object obj, string name)
		{
			return obj != null && obj.GetType().GetProperties().Any(p => p.Name == name);
		}

		public static string ToUnixPath(this string path)
		{
			return path == null ? null : path.Replace('\\', '/');
		}

		public static string ToWindowsPath(this string path)
		{
			return path == null ? null : path.Replace('/', '\\');
		}

		/// <summary>
		/// "\A\" gives "\A"; a path of separators only keeps its first one.
		/// </summary>
		public static string PathByTrimmingTrailingSlash(this string path)
		{
			if (string.IsNullOrEmpty(path))
				return path;
			var trimmed = path.TrimEnd(Separators);
			return trimmed.Length == 0 ? path.Substring(0, 1) : trimmed;
		}

		/// <summary>
		/// "\a\b\" gives "a\b\"; "\" gives "".
		/// </summary>
		public static string PathByTrimmingLeadingSlash(this string path)
		{
			return path == null ? null : path.TrimStart(Separators);
		}

		/// <summary>
		/// "\A\b.txt" gives [A, b.txt].
		/// </summary>
		public static string[] PathComponents(this string path)
		{
			return path == null ? null : path.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// "\Phone\DCIM\a" gives "\DCIM\a"; "\Phone" gives "".
		/// </summary>
		public static string PathByTrimmingFirstComponent(this string path)
		{
			if (path == null)
				return null;
			int start = 0;
			while (start < path.Length && Array.IndexOf(Separators, path[start]) >= 0)
				start++;
			int end = path.IndexOfAny(Separators, start);
			return end < 0 ? string.Empty : path.Substring(end);
		}

		/// <summary>
		/// "\Phone\DCIM" gives "Phone"; "" when there is no component.
		/// </summary>
		public static string FirstPathComponent(this string path)
		{
			return path == null ? null : path.PathComponents().FirstOrDefault() ?? string.Empty;
		}

		/// <summary>
		/// "\Photos\" gives "Photos"; "" when there is no component.
		/// </summary>
		public static string LastPathComponent(this string path)
		{
			return path == null ? null : path.PathComponents().LastOrDefault() ?? string.Empty;
		}

		/// <summary>
		/// ("b.txt", "\A\") gives "\A\b.txt"; ("A", "\") gives "\A".
		/// </summary>
		public static string PathByPrependingPathComponent(this string name, string parent)
		{
			if (name == null)
				return null;
			if (string.IsNullOrEmpty(parent))
				return name;
			if (Array.IndexOf(Separators, parent[parent.Length - 1]) >= 0)
				return parent + name.TrimStart(Separators);
			return parent + SeparatorOf(parent) + name.TrimStart(Separators);
		}

		/// <summary>
		/// "\A" gives "\A\"; a path already ending with a separator is kept.
		/// </summary>
		public static string PathByAppendingTrailingSlash(this string path)
		{
			if (path == null)
				return null;
			if (path.Length > 0 && Array.IndexOf(Separators, path[path.Length - 1]) >= 0)
				return path;
			return path + SeparatorOf(path);
		}

		/// <summary>
		/// The parent folder in Windows form: "\DCIM\a.jpg" gives "\DCIM", "\a.jpg" gives "\",
		/// and a name without a separator gives "".
		/// </summary>
		public static string GetWindowsDirectoryPath(this string path)
		{
			if (path == null)
				return null;
			var trimmed = path.PathByTrimmingTrailingSlash();
			int last = trimmed.LastIndexOfAny(Separators);
			if (last < 0)
				return string.Empty;
			return last == 0 ? "\\" : trimmed.Substring(0, last).ToWindowsPath();
		}

		static char SeparatorOf(string path)
		{
			return path.IndexOf('/') >= 0 && path.IndexOf('\\') < 0 ? '/' : '\\';
		}

		static string Describe(object value)
		{
			if (value == null)
				return "null";
			if (value is string)
				return (string)value;
			var dictionary = value as IDictionary;
			if (dictionary != null)
			{
				var entries = new List<string>();
				foreach (DictionaryEntry entry in dictionary)
					entries.Add(Describe(entry.Key) + ": " + Describe(entry.Value));
				return "{" + string.Join(", ", entries) + "}";
			}
			var items = value as IEnumerable;
			if (items != null)
				return "[" + string.Join(", ", items.Cast<object>().Select(Describe)) + "]";
			return value.ToString();
		}
	}
}
