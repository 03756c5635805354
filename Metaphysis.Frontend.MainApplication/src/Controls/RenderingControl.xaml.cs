using System.Windows;
using System.Windows.Controls;
using Metaphysis.Frontend.MainApplication.Helpers;

namespace Metaphysis.Frontend.MainApplication.Controls
{
	public partial class RenderingControl : UserControl
	{
		/// <summary>
		/// Changes made before Loaded are dropped by the callback. OnCompletedLoading replays the
		/// current value through UpdateFlame.
		/// </summary>
		public static readonly DependencyProperty AssignedItemProperty = DependencyProperty.Register(
			"AssignedItem",
			typeof(RenderableItem),
			typeof(RenderingControl),
			new UIPropertyMetadata(null, OnAssignedFlameChanged)
			);
		public RenderableItem AssignedItem
		{
			get { return (RenderableItem)GetValue(AssignedItemProperty); }
			set { SetValue(AssignedItemProperty, value); }
		}

		private static void OnAssignedFlameChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			var rc = sender as RenderingControl;
			// Hack. For some strange reason this member is getting called already when initializing components,
			// the best way to fix this probably is to assing an empty RenderableItem in "InitializeComponent",
			// but for the moment it suits us well enough
			if (rc._isControlLoaded)
				rc.UpdateFlame(args.NewValue as RenderableItem);
		}

		private bool _isControlLoaded;

		// Locks size change events to avoid attacks from our friend below
		private bool _sizeChangeLock;

		// Ratio to lock between width and height fields for image generation
		private double _ratioToLock;

		// Fixed qualities for the UI
		private double[] _fixedQualities = { 100, 500, 1000, 2000, 4000 };

		public RenderingControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Copies the flame's quality, size, oversample and target into the fields. A null item
		/// leaves the fields as they are.
		/// </summary>
		private void UpdateFlame(RenderableItem ri)
		{
			if (ri == null)
				return;

			var flame = ri.Flame;
			
			// Check if our flame quality is within our fixed values
			bool isFixedQuality = false;
			for (int index = 0; index < _fixedQualities.Length; index++)
			{
				if (_fixedQualities[index] == flame.Quality)
				{
					sldQuality.Value = index;
					isFixedQuality = true;
					break;
				}
			}

			// No, it isn't
			if (!isFixedQuality)
			{
				// Qualities not in _fixedQualities park the slider at 0 and switch on the custom
				// quality box.
				sldQuality.Value = 0;
			}            


			// Check also for the canvas size
			chkCustomQuality.IsChecked = !isFixedQuality;
			// Keeps OnImageSizeTextChanged quiet while both boxes are filled. Otherwise writing
			// the width alone would push a half-updated size into the flame, or drive the ratio
			// lock.
			_sizeChangeLock = true;
			txtWidth.Text = ((int)flame.Size.X).ToString();
			txtHeight.Text = ((int)flame.Size.Y).ToString();
			_sizeChangeLock = false;

			// Update values
			txtCustomOversample.Text = flame.Oversample.ToString();
			// Must come after the slider is set, because the slider's ValueChanged handler
			// overwrites this box with a fixed quality. Whatever Core.Helpers.DecimalSeparator
			// holds is replaced by ".".
			txtCustomQuality.Text = flame.Quality.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
			txtTarget.Text = flame.DesiredTarget;
		}
	}
}
