/*
 * Shows an ItemViewModel taken from the DataContext and acts on it. Users can reveal or conceal
 * every revealable password part at once, start editing, use Ctrl shortcuts for copy, reveal and
 * large type, and open URL or email fields. Each time an ItemViewModel is bound, the control calls
 * its BuildUi. IsRevealingAll records the last reveal-all or conceal-all request, even when no
 * view model is bound.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.UI.Controls;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace TalroNix.OnePassword.UI
{
    public sealed partial class ItemViewer : UserControl, IRevealAll
    {
        private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<ItemViewer>();
        public bool IsRevealingAll { get; private set; }

        public ItemViewer()
        {
            InitializeComponent();
        }

        public void RevealAll()
        {
            if (DataContext is ItemViewModel itemViewModel)
            {
                // Only parts whose CanReveal is true are switched. Parts that cannot be revealed
                // keep their current state.
                foreach (var password in itemViewModel.Parts.OfType<IPassword>().Where(x => x.CanReveal))
                {
                    password.IsRevealed = true;
                }
            }

            IsRevealingAll = true;
        }

        public void ConcealAll()
        {
            if (DataContext is ItemViewModel itemViewModel)
            {
                foreach (var password in itemViewModel.Parts.OfType<IPassword>().Where(x => x.CanReveal))
                {
                    password.IsRevealed = false;
                }
            }

            IsRevealingAll = false;
        }

        public void Edit()
        {
            if (DataContext is ItemViewModel itemViewModel)
            {
                itemViewModel.Edit();
            }
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            Edit();
        }

        private void This_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // A shortcut matches only when Control is the sole modifier, so Ctrl+Shift+C does
                // nothing here. The original source is passed on so the App handlers get the
                // element that raised the key.
                case Key.C when Keyboard.Modifiers == ModifierKeys.Control:
                    App.Current.CopyButton_Click(e.OriginalSource, e);

                    break;

                case Key.R when Keyboard.Modifiers == ModifierKeys.Control:
                    App.Current.RevealButton_Click(e.OriginalSource, e);

                    break;

                case Key.L when Keyboard.Modifiers == ModifierKeys.Control:
                    App.Current.LargeTypeButton_Click(e.OriginalSource, e);

                    break;
            }
        }

        private async void Hyperlink_ClickAsync(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            if (!(sender is Hyperlink link))
            {
                return;
            }

            string schemeAndHost = null;
            string extraParams = null;
            var defaultScheme = "https://";

            switch (link.DataContext)
            {
                case null:
                    return;
                case UrlPart urlPart:
                    schemeAndHost = urlPart.Url;
                    extraParams = urlPart.ExtraParams;

                    break;

                case SectionUrlFieldPart sectionPart:
                    schemeAndHost = sectionPart.Text;

                    break;

                case SectionEmailFieldPart sectionPart:
                    schemeAndHost = sectionPart.Text;
                    defaultScheme = "mailto:";

                    break;
            }

            // Any other DataContext type leaves the text null, so the method returns here.
            if (schemeAndHost.IsNullOrWhiteSpace())
            {
                return;
            }

            if (!extraParams.IsNullOrWhiteSpace())
            {
                // The separator depends on whether a query already exists. For example,
                // "x.com/p?a=1" with "b=2" gives "x.com/p?a=1&b=2", while "x.com/p" gives
                // "x.com/p?b=2".
                schemeAndHost += (!schemeAndHost.Contains("?") ? "?" : "&") + extraParams;
            }

            if (!Uri.TryCreate(schemeAndHost, UriKind.Absolute, out var outUri))
            {
                Uri.TryCreate(defaultScheme + schemeAndHost, UriKind.Absolute, out outUri);
            }

            // When both parse attempts fail, outUri stays null and nothing is opened.
            if (outUri != null)
            {
                await The.AppHost.OpenUriAsync(outUri);
            }
        }

        private void This_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is ItemViewModel itemViewModel)
            {
                itemViewModel.BuildUi(true);
            }
        }
    }
}
