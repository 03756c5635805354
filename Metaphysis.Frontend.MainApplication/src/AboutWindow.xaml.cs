using System.Windows;

namespace Metaphysis.Frontend.MainApplication
{
	public partial class AboutWindow : Window
	{
		public AboutWindow()
		{
			InitializeComponent();
			// Runs after InitializeComponent, which creates VersionText.
			VersionText.Text = "Version " + Global.VersionString();
		}

		private void OnOkClick(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
