using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.Jsons;
using TalroNix.OnePassword.Rams;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>
	/// Represents the general information of an <see cref="Item"/>.
	/// </summary>

	internal sealed class ItemOverview
	{
		/// <summary>Represents an empty <see cref="ItemOverview"/>.</summary>
		public static ItemOverview Empty;

		/// <summary>Gets the <see cref="JObject"/> from which this <see cref="ItemOverview"/> was created.</summary>

		public JObject Json { get; }

		/// <summary>Gets or sets the title of the item for which this is the overview.</summary>

		public string Title { get; set; }

		/// <summary>Gets or sets the additional information of the item for which this is the overview.</summary>

		public string AdditionalInfo { get; set; }

		/// <summary>Gets or sets the primary URI of the item for which this is the overview.</summary>

		public string PrimaryUrl { get; set; }

		/// <summary>Gets or sets an array of URIs for the item for which this is the overview.</summary>

		public UrlRam[] Urls { get; set; }

		/// <summary>Gets or sets an array of tags for the item for which this is the overview.</summary>

		public string[] Tags { get; set; }

		/// <summary>Gets or sets the scope of the item for which this is the overview.</summary>

		public Scopes Scope { get; set; }

		/// <summary>Gets or sets the password strength of the item for which this is the overview.</summary>

		public byte PasswordStrength { get; set; }

		/// <summary>Gets or sets the auto-submit setting of the item for which this is the overview.</summary>

		public AutoSubmits AutoSubmit { get; set; }

		/// <summary>Gets a value that indicates whether this <see cref="ItemOverview"/> is <see cref="Empty"/>.</summary>

		public bool IsEmpty => this == Empty;

		/// <summary>Initializes a new instance of <see cref="ItemOverview"/> using the specified <see cref="JObject"/>.</summary>
		/// <param name="json">The <see cref="JObject"/> containing information about the item for which the <see cref="ItemOverview"/> is for.</param>

		public ItemOverview(JObject json)
		{
			// Json is exposed unchecked by callers, so a null source is rejected up front.
			if (json == null)
				throw new ArgumentNullException(nameof(json));

			Json = json;
		}

		/// <summary>Creates a new instance of <see cref="ItemOverview"/> from the specified JSON data.</summary>
		/// <param name="jsonText">The JSON data (as text) from which the item <see cref="ItemOverview"/> is to be created.</param>

		public static ItemOverview CreateFromTeamOrOpvOverviewJson(string jsonText)
		{
			// Null or empty text returns the shared Empty instance itself, so callers can test
			// IsEmpty by reference rather than receiving a new object.
			if (string.IsNullOrEmpty(jsonText))
				return Empty;

			var jReader = new JObjectReader(jsonText);
			var json = TalroNix.OnePassword.Json.TryParse(jsonText);
			// When the text is not parseable JSON, the shared Empty JObject is reused as the
			// backing Json, while the properties are still read from the text by the reader.
			var retVal = new ItemOverview(json ?? Empty.Json)
			{
				Title = jReader.GetString("title"),
				AdditionalInfo = jReader.GetString("ainfo"),
				PrimaryUrl = jReader.GetString("url"),
				Urls = jReader.GetObjects("URLs").Select(
					u => new { u, itemUrl = UrlJson.Load(new UrlRam(), u) }).Select(a => a.itemUrl).ToArray(),
				Tags = jReader.GetValues("tags").Select(value => JObjectReader.GetString(value)).ToArray()
			};

			byte ps;
			if (byte.TryParse(jReader.GetString("ps"), out ps))
				retVal.PasswordStrength = ps;

			// Matching is case-sensitive and exact; any other value, including a missing or null
			// scope, falls back to Default.
			switch (jReader.GetString("scope"))
			{
				case "Always":
					retVal.Scope = Scopes.Always; break;
				case "BasicAuth":
					retVal.Scope = Scopes.BasicAuth; break;
				case "Never":
					retVal.Scope = Scopes.Never; break;
				default:
					retVal.Scope = Scopes.Default; break;
			}

			// Values here are lowercase, unlike scope; an unmatched or absent value yields
			// Default.
			switch (jReader.GetString("autosubmit"))
			{
				case "always":
					retVal.AutoSubmit = AutoSubmits.Always; break;
				case "never":
					retVal.AutoSubmit = AutoSubmits.Never; break;
				default:
					retVal.AutoSubmit = AutoSubmits.Default; break;
			}

			return retVal;
		}

		/// <summary>
		/// Runs once before first use of the type; Empty must be built here because IsEmpty
		/// compares by reference against this single instance.
		/// </summary>
		static ItemOverview() // initializes the 'Empty' static field.
		{
			var json = new JObject
			{
				["title"] = "",
				["ainfo"] = "",
				["icons"] = new JObject(),
				["url"] = "",
				["URLs"] = new JArray(),
				["tags"] = new JArray(),
				["scope"] = "Regular",
				["ps"] = 0
			};

			// The property values mirror the backing JSON so that Empty reads the same through
			// either path.
			Empty = new ItemOverview(json)
			{
				Title = "",
				AdditionalInfo = "",
				PrimaryUrl = "",
				Urls = new UrlRam[0],
				Tags = new string[0],
				Scope = Scopes.Default,
				PasswordStrength = 0,
				AutoSubmit = AutoSubmits.Default,
			};
		}
	}
}
