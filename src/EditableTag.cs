/*
 * Holds one tag's text for the tags editor and raises a Text change notice only when the value
 * really differs. A placeholder tag marks the empty entry slot.
 */
using System.ComponentModel;

namespace TalroNix.OnePassword
{
	internal sealed class EditableTag : INotifyPropertyChanged
	{
		public bool IsPlaceholder { get; }

		public string Text
		{
			get { return _Text; }
			set
			{
				if (_Text != value)
				{
					_Text = value;
					PropertyChanged?.Invoke(this, TextChangedEventArgs);
				}
			}
		}
		private string _Text;
		/// <summary>
		/// One static args object is shared by every instance and reused for each Text change.
		/// </summary>
		private static PropertyChangedEventArgs TextChangedEventArgs = new PropertyChangedEventArgs("Text");

		public string AccessibleLabelName => "tags";

		public string AccessibleLabelValue => "tag";

		public event PropertyChangedEventHandler PropertyChanged;

		public EditableTag(string text, bool isPlaceholder)
		{
			_Text = text;
			IsPlaceholder = isPlaceholder;
		}
	}
}
