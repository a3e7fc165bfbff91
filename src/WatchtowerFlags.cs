/*
 * Three watchtower values; None is zero, the default for unset fields.
 */
namespace TalroNix.OnePassword
{
    internal enum WatchtowerFlags
    {
        None = 0,
        Avoid = 1,
        ChangePassword = 2
    }
}
