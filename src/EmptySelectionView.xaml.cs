/*
 * Code-behind whose only logic exposes the configured app activation hotkey to bindings, read from
 * settings on each get.
 */
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
    sealed partial class EmptySelectionView : UserControl
    {
        public EmptySelectionView()
        {
            InitializeComponent();
        }

        public string HotKey
        {
            get => The.Settings.ActivateAppHotkey;
        }
    }
}
