using System;
using System.Windows;

namespace Metaphysis.Frontend.MainApplication
{
	/// <summary>
	/// Holds a RenderingControl on its own; closes when the control is closed or has rendered.
	/// </summary>
	public partial class RenderWindow : Window
	{
		public RenderWindow()
		{
			InitializeComponent();
		}

		private void OnRenderingControlClosed(object sender, EventArgs e)
		{
			Close();
		}
	}
}
