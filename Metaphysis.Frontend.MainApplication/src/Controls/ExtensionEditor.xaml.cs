/*
 * Hosts an editor for custom variations: one variation at a time is bound two-way to the name box
 * and the prepare and calculate code editors, and its variables and globals are listed. Open loads
 * a .variation file into a new variation and rebinds the editor to it. Save and Compile act on
 * whichever variation is bound, but only while tab 0 is selected. A checkbox swaps the editing
 * controls for a read-only view of the generated C# code and swaps them back when cleared.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using Metaphysis.Core.Data.Customization;

namespace Metaphysis.Frontend.MainApplication.Controls
{
	/// <summary>
	/// Interaction logic for ExtensionEditor.xaml
	/// </summary>
	public partial class ExtensionEditor : UserControl
	{
		/// <summary>
		/// The variation that Save, Compile and the full-code view act on. SetVariationBinding
		/// replaces it each time a variation is bound.
		/// </summary>
		private CustomVariation _loadedVariation;
		/// <summary>
		/// Read-only text box that the full-code view adds to VarDataRoot. It is null while the
		/// normal editor layout is shown, and OnFullCodeUnchecked uses that to know there is
		/// nothing to remove.
		/// </summary>
		private TextBox _fullCode = null;

		public ExtensionEditor()
		{
			InitializeComponent();
			// The editor always holds a variation, so Save and Compile have something to act on
			// before any file is opened. It is bound like an opened one, so typed code reaches it.
			this._loadedVariation = new CustomVariation("UnnamedVariation");
			this.NameBox.Text = this._loadedVariation.Name;
			SetVariationBinding(this._loadedVariation);
		}

		/// <summary>
		/// Returns true with the chosen path when the dialog ends with a non-empty file name. A
		/// cancelled dialog leaves FileName empty, so the method returns false and null.
		/// </summary>
		private bool OpenFileName(out string fileName)
		{
			System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
			ofd.Filter = @"Custom variation (*.variation)|*.variation" +
						@"|Histogram curve (*.histogram)|*.histogram" +
						@"|Procedural Palette (*.procpalette)|*.procpalette" +
						@"|Generic AddIn (*.addin)|*.addin" +
						@"|All files (*.*)|*.*";
			ofd.Title = "Open extension...";
			ofd.ShowDialog();

			if (!String.IsNullOrEmpty(ofd.FileName))
			{
				fileName = ofd.FileName;
				return true;
			}
			else
			{
				fileName = null;
				return false;
			}
		}

		/// <summary>
		/// index is the selected editor tab. FilterIndex counts from 1, so tab 0 preselects the
		/// *.variation filter, tab 1 the histogram filter, and so on.
		/// </summary>
		private bool SaveFileName(int index, out string fileName)
		{
			System.Windows.Forms.SaveFileDialog ofd = new System.Windows.Forms.SaveFileDialog();
			ofd.Filter = @"Custom variation (*.variation)|*.variation" +
						@"|Histogram curve (*.histogram)|*.histogram" +
						@"|Procedural Palette (*.procpalette)|*.procpalette" +
						@"|Generic AddIn (*.addin)|*.addin" +
						@"|All files (*.*)|*.*";
			ofd.FilterIndex = index + 1;
			ofd.Title = "Save extension...";
			ofd.ShowDialog();

			if (!String.IsNullOrEmpty(ofd.FileName))
			{
				fileName = ofd.FileName;
				return true;
			}
			else
			{
				fileName = null;
				return false;
			}
		}

		/// <summary>
		/// Two-way bindings send edits in the name box and both code editors back into the
		/// variation's properties. The variables and globals lists show its collections directly.
		/// </summary>
		private void SetVariationBinding(CustomVariation var)
		{
			System.Windows.Data.Binding nameBind =
				new System.Windows.Data.Binding("Name") { Source = var, Mode = System.Windows.Data.BindingMode.TwoWay };
			System.Windows.Data.Binding prepareBind =
				new System.Windows.Data.Binding("PrepareCode") { Source = var, Mode = System.Windows.Data.BindingMode.TwoWay };
			System.Windows.Data.Binding calculateBind =
				new System.Windows.Data.Binding("CalculateCode") { Source = var, Mode = System.Windows.Data.BindingMode.TwoWay };

			this.NameBox.SetBinding(TextBox.TextProperty, nameBind);
			this.VarPrepareCode.SetBinding(Controls.SyntaxBox.CodeContentProperty, prepareBind);
			this.VarCalculateCode.SetBinding(Controls.SyntaxBox.CodeContentProperty, calculateBind);
			this.VarVariables.ItemsSource = var.Variables;
			this.VarGlobals.ItemsSource = var.Globals;
			this.NameBox.Text = var.InternalName;
			this._loadedVariation = var;
		}

		private void OnOpenClick(object sender, RoutedEventArgs e)
		{
			string fileName = "";
			if (this.OpenFileName(out fileName))
			{
				System.IO.FileInfo fi = new System.IO.FileInfo(fileName);
				// Only .variation files are handled and any other extension is ignored without a
				// message. ToLower lets an upper-case extension such as .VARIATION match as well.
				switch (fi.Extension.ToLower())
				{
					default:
						break;
					case ".variation":
						CustomVariation variation = new CustomVariation("");
						if (variation.LoadFromFile(fi.FullName))
						{
							this.SetVariationBinding(variation);
						}
						else
						{
							Global.ShowMessage("Cannot load \"" + fileName + "\" as a variation: the file is not valid", MessageBoxImage.Hand);
						}
						// When the full-code view is open, it is rebuilt so that its text belongs
						// to whatever variation is bound now.
						if( this.VarShowFull.IsChecked.Value)
						{
							this.OnFullCodeChecked(this, new RoutedEventArgs());
						}
						break;
				}
			}
		}

		private void OnSaveClick(object sender, RoutedEventArgs e)
		{
			string fileName;
			// The dialog is shown before the tab is checked, so it appears on every tab, but only
			// tab 0 writes anything.
			bool saveFile = SaveFileName(this.tbExtPanels.SelectedIndex, out fileName);

			switch (this.tbExtPanels.SelectedIndex)
			{
				default:
					break;
				case 0:
					if (this._loadedVariation != null)
					{
						if (saveFile) this._loadedVariation.SaveToFile(fileName);
					}
					break;
			}
		}

		private void OnCompileClick(object sender, RoutedEventArgs e)
		{
			string errors = "";
			switch (this.tbExtPanels.SelectedIndex)
			{
				default:
					break;
				case 0:
					if (this._loadedVariation != null)
					{
						// InitVariation returns all errors in one string separated by '|'. They
						// are put on separate lines for the message, so "e1|e2" shows as two
						// lines.
						if (!ModuleManager.InitVariation(this._loadedVariation, out errors))
							Global.ShowMessage("Cannot load variation \"" + this._loadedVariation.InternalName + "\" because of the following error(s):\n" + errors.Replace("|", "\n"), MessageBoxImage.Exclamation);
						else
							Global.ShowMessage("The compilation succeeded.");
					}
					break;
			}
		}

		private void OnFullCodeChecked(object sender, RoutedEventArgs e)
		{
			if (this._loadedVariation == null) return;
			// Code is regenerated before CSharpCode is read, so the view matches the current
			// prepare code, calculate code and variables.
			this._loadedVariation.GenerateCode();
			// Removing the previous box keeps repeated checks, or a reload while checked, from
			// stacking several boxes in the grid.
			if (this._fullCode != null) this.VarDataRoot.Children.Remove(this._fullCode);
			this._fullCode = new TextBox();
			this.VarCalculateCode.Visibility = Visibility.Hidden;
			this.VarGlobals.Visibility = Visibility.Hidden;
			this.VarPrepareCode.Visibility = Visibility.Hidden;
			this.VarVariables.Visibility = Visibility.Hidden;
			this.VarCalculationCodeLabel.Visibility = Visibility.Hidden;
			this.VarGlobalsLabel.Visibility = Visibility.Hidden;
			this.VarPrepareCodeLabel.Visibility = Visibility.Hidden;
			this.VarVariablesLabel.Visibility = Visibility.Hidden;
			this.Separator.Visibility = Visibility.Hidden;
			this._fullCode.Margin = new Thickness(6, 34, 6, 6);
			// Spanning three columns and two rows lets the box cover the area of the editors that
			// were hidden above.
			this._fullCode.SetValue(Grid.ColumnSpanProperty, 3);
			this._fullCode.SetValue(Grid.RowSpanProperty, 2);
			this._fullCode.TextWrapping = TextWrapping.NoWrap;
			this._fullCode.FontFamily = new FontFamily("Courier New");
			this._fullCode.FontSize = 14;
			this._fullCode.Text = this._loadedVariation.CSharpCode;
			// The view is a snapshot of the generated code, and text typed here could not reach
			// the variation.
			this._fullCode.IsReadOnly = true;
			this.VarDataRoot.Children.Add(this._fullCode);
		}

		private void OnFullCodeUnchecked(object sender, RoutedEventArgs e)
		{
			// If the full view was never shown, there is nothing to remove or restore.
			if (this._fullCode == null) return;
			this.VarDataRoot.Children.Remove(this._fullCode);
			this._fullCode = null;
			this.VarCalculateCode.Visibility = Visibility.Visible;
			this.VarGlobals.Visibility = Visibility.Visible;
			this.VarPrepareCode.Visibility = Visibility.Visible;
			this.VarVariables.Visibility = Visibility.Visible;
			this.VarCalculationCodeLabel.Visibility = Visibility.Visible;
			this.VarGlobalsLabel.Visibility = Visibility.Visible;
			this.VarPrepareCodeLabel.Visibility = Visibility.Visible;
			this.VarVariablesLabel.Visibility = Visibility.Visible;
			this.Separator.Visibility = Visibility.Visible;
		}
	}
}
