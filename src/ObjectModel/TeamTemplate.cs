using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>
	/// A team account's item template (its category): names and the details of a new item.
	/// </summary>
	internal sealed class TeamTemplate
	{
		public string Uuid { get; }
		public string SingularName { get; set; }
		public string PluralName { get; set; }
		public JObject SampleItemDetailsJson { get; set; }

		public TeamTemplate(string uuid)
		{
			Uuid = uuid;
		}

		/// <summary>
		/// The details of a new item of the template, as WorkspaceCategory builds them.
		/// </summary>
		public static JObject CreateSampleItemDetailsJson(string uuid, JArray contents, JObject localization)
		{
			return WorkspaceCategory.CreateSampleItemDetailsJson(uuid, contents, localization);
		}
	}
}
