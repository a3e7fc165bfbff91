/*
 * Names settings tabs by fixed index, General being zero and the default.
 */
namespace TalroNix.OnePassword
{
    internal enum SettingsTabs
    {
        General = 0,
        Security = 1,
        Browser = 2,
        Network = 3,
        Update = 4,
        About = 5
    }
}
