// Replaces the maker's Elbenix.Kit library: only the members AirMount calls.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Elbenix
{
	/// <summary>
	/// Text packed as base64 of the gzip of its UTF-8 bytes.
	/// </summary>
	public static class Compression
	{
		/// <summary>
		/// Null for null.
		/// </summary>
		public static string GzipCompress(string text)
		{
			if (text == null)
				return null;

			var bytes = Encoding.UTF8.GetBytes(text);
			using (var packed = new MemoryStream())
			{
				using (var gzip = new GZipStream(packed, CompressionMode.Compress))
				{
					gzip.Write(bytes, 0, bytes.Length);
				}
				return Convert.ToBase64String(packed.ToArray());
			}
		}

		/// <summary>
		/// Null for null and for text that is not base64 of gzip data.
		/// </summary>
		public static string GzipDecompress(string text)
		{
			if (text == null)
				return null;

			try
			{
				using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(text)), CompressionMode.Decompress))
				using (var unpacked = new MemoryStream())
				{
					gzip.CopyTo(unpacked);
					return Encoding.UTF8.GetString(unpacked.ToArray());
				}
			}
			catch (Exception e) when (e is FormatException || e is InvalidDataException || e is IOException)
			{
				return null;
			}
		}
	}
}
