/*
 * Names lookup outcomes with fixed integer values; Unknown is zero, so an unset status reads as
 * Unknown.
 */
namespace TalroNix.OnePassword
{
    internal enum LookupStatus
    {
        Unknown = 0,
        Ok = 1,
        UnknownUser = 2,
        UnknownDevice = 3,
        DeviceDeleted = 4,
        DeprecatedApi = 5,
        UserSuspended = 6,
        UserDeleted = 7,
        NetworkError = 8
    }
}
