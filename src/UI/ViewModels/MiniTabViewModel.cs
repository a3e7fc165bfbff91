/*
 * A XAML markup extension whose attributes build a tab model with change notification. Each
 * ProvideValue call returns a new Value holding the icon characters and label. Value switches to
 * its second icon character while selected. Because the displayed icon depends on selection,
 * changing IsSelected raises notifications for both properties.
 */
using System;
using System.ComponentModel;
using System.Windows.Markup;

namespace TalroNix.OnePassword.UI.ViewModels
{
    public sealed class MiniTabViewModel: MarkupExtension
    {
        public string Icon { get; set; }

        public string Label { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Every use in markup gets a fresh object, so tabs never share selection state.
            return new Value(Icon, Label);
        }

        public sealed class Value : INotifyPropertyChanged
        {
            private static readonly PropertyChangedEventArgs _LabelChangedEventArgs = new PropertyChangedEventArgs(nameof(Label));
            private static readonly PropertyChangedEventArgs _IconBytesChangedEventArgs = new PropertyChangedEventArgs(nameof(IconBytes));
            private static readonly PropertyChangedEventArgs _IconChangedEventArgs = new PropertyChangedEventArgs(nameof(Icon));
            private static readonly PropertyChangedEventArgs _IsSelectedChangedEventArgs = new PropertyChangedEventArgs(nameof(IsSelected));

            private string _Label;
            private byte[] _IconBytes;
            /// <summary>
            /// The first character is the normal glyph and an optional second one is the selected
            /// glyph.
            /// </summary>
            private readonly string Icons;
            private bool _IsSelected;

            public string Label { get => _Label; set { if (_Label != value) { _Label = value; OnPropertyChanged(_LabelChangedEventArgs); } } }

            /// <summary>
            /// The change check compares array references, so writing a new array with the same
            /// contents still raises the notification.
            /// </summary>
            public byte[] IconBytes { get => _IconBytes; set { if (_IconBytes != value) { _IconBytes = value; OnPropertyChanged(_IconBytesChangedEventArgs); } } }

            /// <summary>
            /// For example Icons "AB" gives 'A' unselected and 'B' selected; a single-character
            /// string shows the same glyph in both states.
            /// </summary>
            public char Icon => Icons[IsSelected && Icons.Length > 1 ? 1 : 0];

            /// <summary>
            /// Icon is raised too because its value depends on IsSelected and has no setter of its
            /// own.
            /// </summary>
            public bool IsSelected { get => _IsSelected; set { if (_IsSelected != value) { _IsSelected = value; OnPropertyChanged(_IsSelectedChangedEventArgs); OnPropertyChanged(_IconChangedEventArgs); } } }

            public event PropertyChangedEventHandler PropertyChanged;

            public Value(string icons, string label)
            {
                Icons = icons;
                Label = label;
            }

            private void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                PropertyChanged?.Invoke(this, e);
            }
        }
    }
}
