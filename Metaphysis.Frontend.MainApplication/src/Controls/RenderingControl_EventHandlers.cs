/*
 * Drives the render settings panel. OnCompletedLoading marks the control as loaded so that later
 * AssignedItem changes refill the fields. The width and height boxes write the flame size as they
 * are edited. While the ratio lock is on, they also update each other from _ratioToLock, and
 * _sizeChangeLock stops their own writes from re-entering the handler. Checkboxes switch quality
 * and oversample between their sliders and free text boxes. Render validates oversample, size,
 * quality and target folder, copies them to AssignedItem and its flame, starts rendering and
 * raises Closed.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Metaphysis.Frontend.MainApplication.Helpers;

namespace Metaphysis.Frontend.MainApplication.Controls
{
	public partial class RenderingControl : UserControl
	{
		private void OnCompletedLoading(object sender, RoutedEventArgs e)
		{
			// Set first, so the AssignedItem change callback refills the fields from now on.
			_isControlLoaded = true;

			UpdateFlame(AssignedItem);
		}

		private void OnImageSizeTextChanged(object sender, TextChangedEventArgs e)
		{
			if (_sizeChangeLock)
				return;

			if (AssignedItem == null)
				return;

			// A flame with a zero width or height is left alone.
			if (AssignedItem.Flame.Size.X * AssignedItem.Flame.Size.Y == 0)
				return;

			// If we are locking our aspect ratio, auto-update the opposite size box of the one changed
			var tb = sender as TextBox;
			bool isWidth = tb == txtWidth;
			bool isLocked = chkLockRatio.IsChecked.Value;
			double ratio = _ratioToLock;

			if (isLocked)
			{
				// A ratio of 0 means the lock is off. Waiting for two characters keeps a single
				// first digit from resizing the other box.
				if (ratio != 0 && tb.Text.Length > 1)
				{
					if (isWidth)
					{
						int widthValue;
						if (!int.TryParse(tb.Text, out widthValue))
							return;

						if (widthValue == 0)
							return;

						// _ratioToLock is width over height: a ratio of 1.5 and a width of 300
						// give a height of 200, never below 1.
						var suggestedHeight = (int)Math.Round(widthValue / ratio, 0);
						if (suggestedHeight < 1)
							suggestedHeight = 1;

						// The lock keeps this assignment from re-entering the handler and rewriting
						// the width being typed; the size is written below from both boxes.
						_sizeChangeLock = true;
						txtHeight.Text = suggestedHeight.ToString();
						_sizeChangeLock = false;
					}
					else
					{
						int heightValue;
						if (!int.TryParse(tb.Text, out heightValue))
							return;

						if (heightValue == 0)
							return;

						// A ratio of 1.5 and a height of 200 give a width of 300, never below 1.
						var suggestedWidth = (int)Math.Round(heightValue * ratio, 0);
						if (suggestedWidth < 1)
							suggestedWidth = 1;

						_sizeChangeLock = true;
						txtWidth.Text = suggestedWidth.ToString();
						_sizeChangeLock = false;
					}
				}
			}

			// An empty or non-numeric box makes int.Parse throw; the exception is swallowed and
			// the size stays as it was.
			try
			{
				AssignedItem.Flame.Size = new Point(int.Parse(txtWidth.Text), int.Parse(txtHeight.Text));
			}
			catch (Exception) { }
		}

		private void OnSelectedTarget(object sender, RoutedEventArgs e)
		{
			var dialog = new System.Windows.Forms.SaveFileDialog();
			dialog.Filter = "Windows Bitmap (*.bmp)|*.bmp|JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg|Portable Network Graphic (*.png)|*.png|All files (*.*)|*.*";
			dialog.Title = "Select render target...";
			dialog.ShowDialog();

			// Only a non-empty FileName replaces the target, so a cancelled dialog keeps the
			// previous one.
			if (!string.IsNullOrEmpty(dialog.FileName))
			{
				txtTarget.Text = dialog.FileName;
			}
		}

		private void OnCloseClick(object sender, RoutedEventArgs e)
		{
			if (Closed != null)
				Closed(this, new EventArgs());
		}

		private void OnRenderClick(object sender, RoutedEventArgs e)
		{
			if (AssignedItem == null)
				return;

			int oversample;
			// Each check shows a message and returns before anything is written, so a failed check
			// leaves AssignedItem untouched.
			if (!int.TryParse(txtCustomOversample.Text, out oversample))
			{
				MessageBox.Show(
					"Please enter a numeric value for \"Oversample\"",
					"Metaphysis",
					MessageBoxButton.OK,
					MessageBoxImage.Hand,
					MessageBoxResult.OK);

				return;
			}

			int width;
			int height;
			if (!int.TryParse(txtWidth.Text, out width) ||
				!int.TryParse(txtHeight.Text, out height))
			{
				MessageBox.Show(
					"Please enter numeric values for the size fields",
					"Metaphysis",
					MessageBoxButton.OK,
					MessageBoxImage.Hand,
					MessageBoxResult.OK);

				return;
			}

			var quality = Core.Helpers.LocaleStringToDouble(txtCustomQuality.Text);
			// A NaN from LocaleStringToDouble is treated as unreadable input.
			if (double.IsNaN(quality))
			{
				MessageBox.Show(
					"Please enter numeric values for the size fields",
					"Metaphysis",
					MessageBoxButton.OK,
					MessageBoxImage.Hand,
					MessageBoxResult.OK);

				return;
			}

			var target = txtTarget.Text;
			// An empty target names no file, and a drive root has no folder to save in.
			var fi = string.IsNullOrEmpty(target) ? null : new FileInfo(target);
			var di = fi == null ? null : fi.Directory;
			if (di == null || !di.Exists)
			{
				MessageBox.Show(
					String.Format("The file \"{0}\" cannot be saved in \"{1}\")", fi == null ? "" : fi.Name, di == null ? target : di.FullName),
					"Metaphysis",
					MessageBoxButton.OK,
					MessageBoxImage.Hand,
					MessageBoxResult.OK);

				return;
			}

			// Reached only when all four checks pass; the item is then rendered and the panel
			// closes.
			AssignedItem.RenderWidth = width;
			AssignedItem.RenderHeight = height;
			AssignedItem.Flame.Size = new Point(width, height);
			AssignedItem.Flame.Quality = quality;
			AssignedItem.Flame.Oversample = oversample;
			AssignedItem.TargetFileName = target;

			AssignedItem.Render();

			if (Closed != null)
				Closed(this, new EventArgs());
		}

		private void OnCheckedCustomOS(object sender, RoutedEventArgs e)
		{
			// The custom checkboxes keep exactly one input active: the text box while checked, the
			// slider otherwise.
			sldOversample.IsEnabled = false;
			txtCustomOversample.IsEnabled = true;
		}

		private void OnCheckedCustomQ(object sender, RoutedEventArgs e)
		{
			sldQuality.IsEnabled = false;
			txtCustomQuality.IsEnabled = true;
		}

		private void OnUncheckedCustomOS(object sender, RoutedEventArgs e)
		{
			sldOversample.IsEnabled = true;
			txtCustomOversample.IsEnabled = false;
		}

		private void OnUncheckedCustomQ(object sender, RoutedEventArgs e)
		{
			sldQuality.IsEnabled = true;
			txtCustomQuality.IsEnabled = false;
		}

		private void OnQualityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// The slider can raise ValueChanged while InitializeComponent is still building
			// controls, before this text box exists.
			if (txtCustomQuality == null)
				return;

			// The slider position indexes _fixedQualities: position 2 gives 1000.
			txtCustomQuality.Text = Core.Helpers.LocaleDoubleToString(
				_fixedQualities[(int)sldQuality.Value]);
		}

		private void OnOversampleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (txtCustomOversample == null)
				return;

			txtCustomOversample.Text = ((int)sldOversample.Value).ToString();
		}

		private void OnRatioLockEnabled(object sender, RoutedEventArgs e)
		{
			// Taken from the flame's current size when the lock is checked: 1920 by 1080 gives
			// about 1.78.
			_ratioToLock = AssignedItem.Flame.Size.X / AssignedItem.Flame.Size.Y;
		}

		private void OnRatioLockDisabled(object sender, RoutedEventArgs e)
		{
			_ratioToLock = 0;
		}

		/// <summary>
		/// Raised by the Close button and once a render has started.
		/// </summary>
		public event EventHandler Closed;
	}
}
