using System.Windows.Controls;
using TalroNix.OnePassword.ObjectModel;

namespace TalroNix.OnePassword.UI
{
	/// <summary>
	/// The page the router shows for "show": the items its display context leaves, by title, with
	/// the current item selected.
	/// </summary>
	internal sealed class MainPage : Page
	{
		private readonly ListBox ItemsList = new ListBox { DisplayMemberPath = "Data.Title" };

		public DisplayContext DisplayContext { get; } = new DisplayContext();

		/// <summary>
		/// Whether the list of vaults is open over the items; the page has no vault list of its
		/// own, so this only records what the router asked for.
		/// </summary>
		public bool IsVaultListOpen { get; set; }

		public MainPage()
		{
			Content = ItemsList;
			ItemsList.SelectionChanged += (sender, e) => DisplayContext.CurrentItem = ItemsList.SelectedItem as Item;
		}

		/// <summary>
		/// Shows the items again after the filters changed.
		/// </summary>
		public void OnWorkContentChanged()
		{
			DisplayContext.RefreshIfPending();
			ItemsList.ItemsSource = DisplayContext.Items;
		}

		/// <summary>
		/// Binds the page to its display context and selects the current item; isNewPage tells
		/// whether the page was just put in the window.
		/// </summary>
		public void SetDataContext(bool isNewPage)
		{
			DataContext = DisplayContext;
			ItemsList.ItemsSource = DisplayContext.Items;
			ItemsList.SelectedItem = DisplayContext.CurrentItem;
		}
	}
}
