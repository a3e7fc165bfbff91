/*
 * One-way converter that formats long Unix-second values through UnixSeconds.GeneralDateShortTime
 * and returns every other value unchanged.
 */
namespace TalroNix.OnePassword
{
    internal sealed class UnixSecondsConverter : ValueConverter
    {
        protected override object Convert(object value, object parameter)
        {
            if (value is long unixSeconds)
                return UnixSeconds.GeneralDateShortTime(unixSeconds);

            return value;
        }
    }
}
