/*
 * Encrypts a string into a JSON object.
 */
namespace TalroNix.OnePassword.ObjectModel {
	public interface IEncrypt {
		Newtonsoft.Json.Linq.JObject Encrypt( string input);
	}
}
