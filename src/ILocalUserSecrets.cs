/*
 * Describes a string key-value secret store whose Write reports success as a bool.
 */
namespace TalroNix.OnePassword
{
	interface ILocalUserSecrets
	{
		bool Write(string key, string value);
		string Read(string key);
	}
}
