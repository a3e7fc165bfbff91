/*
 * Defines a filtering view over screen items and vaults, plus a single shared implementation. That
 * implementation keeps only items whose vault has ShowInAllVaults set, and reports every vault as
 * contained.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalroNix.OnePassword
{
    internal interface ICompilation
    {
        string Title { get; }

        IEnumerable<ScreenItem> Filter(IEnumerable<ScreenItem> items);
        bool ContainsVault(ScreenVault vault);
    }
    internal sealed class AllVaults : ICompilation
    {
        /// <summary>
        /// The private constructor means Instance is the only object of this type.
        /// </summary>
        private AllVaults() { }

        public static ICompilation Instance = new AllVaults();

        public string Title
        {
            get
            {
                return "All Vaults";
            }
        }

        IEnumerable<ScreenItem> ICompilation.Filter(IEnumerable<ScreenItem> items)
        {
            // ShowInAllVaults is the flag that VaultCompilationView toggles, so switching it off
            // hides that vault's items here.
            return items.Where(item => item.Vault.ShowInAllVaults);
        }

        bool ICompilation.ContainsVault(ScreenVault vault)
        {
            return true;
        }
    }
}
