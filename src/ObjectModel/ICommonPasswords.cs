/*
 * Loads a common-password set asynchronously and tests whether a password is common.
 */
using System.Threading.Tasks;

namespace TalroNix.OnePassword.ObjectModel {
    public interface ICommonPasswords {
        bool IsCommon(string password);
        Task LoadAsync();
    }
}
