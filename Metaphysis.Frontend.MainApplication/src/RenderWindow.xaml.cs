using System;
using System.Windows;

namespace Metaphysis.Frontend.MainApplication
{
	/// <summary>
	/// Holds a RenderingControl on its own; closes when the control is closed while nothing
	/// renders, else once the item has rendered and saved its image.
	/// </summary>
	public partial class RenderWindow : Window
	{
		public RenderWindow()
		{
			InitializeComponent();
		}

		private void OnRenderingControlClosed(object sender, EventArgs e)
		{
			var item = RenderingControl.AssignedItem;
			if (item != null && item.IsRendering)
				item.Rendered += (s, a) => Close();
			else
				Close();
		}
	}
}
