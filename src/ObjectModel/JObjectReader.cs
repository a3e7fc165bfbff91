using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>
	/// Reads the top-level properties of a JSON object from its text. Text that is cut off or
	/// broken still gives the properties read before the fault.
	/// </summary>
	internal sealed class JObjectReader
	{
		private readonly Dictionary<string, JToken> Properties = new Dictionary<string, JToken>();

		public JObjectReader(string jsonText)
		{
			try
			{
				using (var reader = new JsonTextReader(new StringReader(jsonText ?? "")) { DateParseHandling = DateParseHandling.None })
				{
					if (!reader.Read() || reader.TokenType != JsonToken.StartObject) return;
					while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
					{
						var name = (string)reader.Value;
						if (!reader.Read()) return;
						Properties[name] = JToken.ReadFrom(reader);
					}
				}
			}
			catch (JsonReaderException)
			{
			}
		}

		/// <summary>
		/// The property's value as text; null when it is missing or not a value.
		/// </summary>
		public string GetString(string name)
		{
			return Properties.TryGetValue(name, out var token) ? GetString(token) : null;
		}

		/// <summary>
		/// The objects in the property's array; none when it is missing or not an array.
		/// </summary>
		public IEnumerable<JObject> GetObjects(string name)
		{
			return GetValues(name).OfType<JObject>();
		}

		/// <summary>
		/// The items of the property's array; none when it is missing or not an array.
		/// </summary>
		public IEnumerable<JToken> GetValues(string name)
		{
			return Properties.TryGetValue(name, out var token) && token is JArray array ? array : Enumerable.Empty<JToken>();
		}

		public static string GetString(JToken token)
		{
			if (!(token is JValue value) || value.Value == null) return null;
			return value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.None);
		}
	}
}
