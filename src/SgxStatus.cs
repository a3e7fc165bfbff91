/*
 * Names three SGX availability states; zero means NotAvailable, the default value.
 */
namespace TalroNix.OnePassword
{
    public enum SgxStatus
    {
        NotAvailable = 0,
        NotInstalled = 1,
        Available = 2
    }
}
