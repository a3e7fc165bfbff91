/*
 * Code-behind for an empty details panel that exposes the app-activation hotkey from the shared
 * Config instance for binding.
 */
using TalroNix.OnePassword.Framework;
using System.Windows.Controls;

namespace TalroNix.OnePassword.UI
{
    public sealed partial class EmptyDetailsView : UserControl
    {
        public string HotKey => Singleton<Config>.One.ActivateAppHotkey;

        public EmptyDetailsView()
        {
            InitializeComponent();
        }
    }
}
