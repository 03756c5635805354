using System.Windows;

namespace Metaphysis.Frontend.MainApplication
{
	/// <summary>
	/// Lists the log records of this session as the logger adds them to Global.GlobalLogStream.
	/// </summary>
	public partial class LogWindow : Window
	{
		public LogWindow()
		{
			InitializeComponent();
			Records.ItemsSource = Global.GlobalLogStream;
		}
	}
}
