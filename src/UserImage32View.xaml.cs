namespace TalroNix.OnePassword {
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	/// Interaction logic for UserImage32View.xaml
	/// </summary>
	public partial class UserImage32View : UserControl {
		/// <summary>
		/// Loads the control's content from UserImage32View.xaml.
		/// </summary>
		public UserImage32View() {
			this.InitializeComponent();
		}
	}
}
