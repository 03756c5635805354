/*
 * Hosts tab content in its own window. On closing, the content moves back into SourceTab, the tab
 * is shown and selected again, and the window unregisters from ParentWindow.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Metaphysis.Frontend.MainApplication
{
	/// <summary>
	/// Interaction-Logik für SectionWindow.xaml
	/// </summary>
	public partial class SectionWindow : Window
	{
		internal MainWindow ParentWindow;

		public SectionWindow()
		{
			InitializeComponent();
		}

		public static readonly DependencyProperty SourceTabProperty =
			DependencyProperty.Register("SourceTab", typeof (TabItem), typeof (SectionWindow), new UIPropertyMetadata(null));

		public TabItem SourceTab
		{
			get { return (TabItem) GetValue(SourceTabProperty); }
			set { SetValue(SourceTabProperty, value); }
		}

		private void OnWindowClosing(object sender, CancelEventArgs e)
		{
			if (SourceTab == null)
				return;

			var target = ContentContainer.Child;
			// The child is detached first because a WPF element can have only one parent;
			// assigning it to the tab while still hosted here would throw.
			ContentContainer.Child = null;
			SourceTab.Content = target;
			SourceTab.Visibility = Visibility.Visible;
			SourceTab.IsSelected = true;
			ParentWindow.UnregisterWindow(this);
		}
	}
}
