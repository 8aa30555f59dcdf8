// Replaces the maker's Elbenix.Kit library: only the members AirMount calls.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elbenix.Kit
{
	/// <summary>
	/// POSIX error numbers.
	/// </summary>
	public enum Errno
	{
		NO_SUCH_FILE_OR_DIRECTORY = 2,
		ACCESS_DENIED = 13,
		NOT_SUPPORTED = 95
	}

	/// <summary>
	/// An error reported by a device, carried as JSON {domain, code, description}.
	/// </summary>
	public class Error
	{
		const string DomainKey = "domain";
		const string CodeKey = "code";
		const string DescriptionKey = "description";

		readonly string domain;
		readonly long code;

		/// <summary>
		/// Reads the error JSON; text that is not such JSON becomes the description.
		/// </summary>
		public Error(string json)
		{
			Dictionary<string, object> fields = null;
			try
			{
				if (!string.IsNullOrEmpty(json))
					fields = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
			}
			catch (JsonException)
			{
			}

			if (fields == null)
				Description = json ?? string.Empty;
			else
				Read(fields, out domain, out code);
		}

		public Error(Dictionary<string, object> fields)
		{
			Read(fields ?? new Dictionary<string, object>(), out domain, out code);
		}

		/// <summary>
		/// The description sent, else "domain (code)".
		/// </summary>
		public string Description { get; private set; }

		public string EncodeToJsonString()
		{
			return JsonConvert.SerializeObject(new Dictionary<string, object>
			{
				{ DomainKey, domain },
				{ CodeKey, code },
				{ DescriptionKey, Description }
			});
		}

		void Read(Dictionary<string, object> fields, out string domain, out long code)
		{
			object value;
			domain = fields.TryGetValue(DomainKey, out value) && value != null ? value.ToString() : null;
			code = 0;
			if (fields.TryGetValue(CodeKey, out value) && value != null)
				long.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), out code);
			Description = fields.TryGetValue(DescriptionKey, out value) && value != null
				? value.ToString()
				: string.Format("{0} ({1})", domain, code);
		}
	}
}
