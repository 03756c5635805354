/*
 * Shows the six coefficients of an assigned TransformMatrix in six text boxes and writes typed
 * values back into it. Setting either dependency property runs PollValues, which fills the boxes
 * from the relative A–F coefficients or the absolute Xx/Yx/Ox/Xy/Yy/Oy ones. OnInputBoxTextChanged
 * checks each box and, in the same mode, assigns the parsed value to the matching coefficient. It
 * then rewrites the other boxes and raises OnDataChanged with the matrix. The shared _noEvent flag
 * marks writes made by the control itself, so that filling the boxes does not count as user edits
 * or raise the event.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Metaphysis.Core;
using Metaphysis.Core.Data;
using Metaphysis.Frontend.MainApplication.Helpers;

namespace Metaphysis.Frontend.MainApplication.Controls
{
	/// <summary>
	/// Interaction-Logik für CoefficientInput.xaml
	/// </summary>
	public partial class CoefficientInput : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Set while the control writes into its own boxes; OnInputBoxTextChanged then only
		/// validates and does not apply values or raise OnDataChanged.
		/// </summary>
		private bool _noEvent;

		#region Dependency Properties

		public static readonly DependencyProperty AssignedTransformMatrixProperty =
			DependencyProperty.Register("AssignedTransformMatrix", typeof (TransformMatrix),
				typeof (CoefficientInput), new UIPropertyMetadata(null, OnPropertyChanged));

		public static readonly DependencyProperty RelativeInputModeProperty =
			DependencyProperty.Register("RelativeInputMode", typeof (bool),
				typeof (CoefficientInput), new UIPropertyMetadata(true, OnPropertyChanged));

		/// <summary>
		/// Both dependency properties use this callback, so changing the matrix or the mode
		/// repopulates the boxes.
		/// </summary>
		public static void OnPropertyChanged(
			DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			(sender as CoefficientInput).PollValues();
		}

		#endregion

		#region Events

		/// <summary>
		/// Backing delegate for OnDataChanged; the handler checks it for null to decide whether
		/// applying a value is worth doing at all.
		/// </summary>
		private CoefficientsChangedEventHandler _dataChanged;

		public event CoefficientsChangedEventHandler OnDataChanged
		{
			// Synchronized accessors lock on the control instance, so concurrent subscribe and
			// unsubscribe calls don't lose handlers.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _dataChanged += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _dataChanged -= value; }
		}

		#endregion

		public CoefficientInput()
		{
			InitializeComponent();
		}

		#region Properties

		public TransformMatrix AssignedTransformMatrix
		{
			get { return (TransformMatrix) GetValue(AssignedTransformMatrixProperty); }
			set { SetValue(AssignedTransformMatrixProperty, value); }
		}

		public bool RelativeInputMode
		{
			get { return (bool) GetValue(RelativeInputModeProperty); }
			set { SetValue(RelativeInputModeProperty, value); }
		}

		#endregion

		#region Private Functions

		/// <summary>
		/// With no matrix assigned the boxes are left untouched.
		/// </summary>
		private void PollValues()
		{
			if (AssignedTransformMatrix == null)
				return;
			var inputVectors = RelativeInputMode;
			_noEvent = true;
			if (inputVectors)
			{
				// Values are shown with a dot: if the locale separator is ',', then 0,25 appears
				// as 0.25.
				InputA.Text = AssignedTransformMatrix.A.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
				InputB.Text = AssignedTransformMatrix.B.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
				InputC.Text = AssignedTransformMatrix.C.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
				InputD.Text = AssignedTransformMatrix.D.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
				InputE.Text = AssignedTransformMatrix.E.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
				InputF.Text = AssignedTransformMatrix.F.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
			}
			else
			{
				// Absolute mode maps the boxes A, B, C to Xx, Yx, Ox and D, E, F to Xy, Yy, Oy;
				// the handler below uses the same order.
				InputA.Text = AssignedTransformMatrix.Xx.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
				InputB.Text = AssignedTransformMatrix.Yx.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
				InputC.Text = AssignedTransformMatrix.Ox.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
				InputD.Text = AssignedTransformMatrix.Xy.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
				InputE.Text = AssignedTransformMatrix.Yy.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
				InputF.Text = AssignedTransformMatrix.Oy.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
			}

			// Running the handler on each box recolours it for the new text; because _noEvent is
			// still true, nothing is written back and no event fires.
			OnInputBoxTextChanged(InputA, new RoutedEventArgs());
			OnInputBoxTextChanged(InputB, new RoutedEventArgs());
			OnInputBoxTextChanged(InputC, new RoutedEventArgs());
			OnInputBoxTextChanged(InputD, new RoutedEventArgs());
			OnInputBoxTextChanged(InputE, new RoutedEventArgs());
			OnInputBoxTextChanged(InputF, new RoutedEventArgs());
			_noEvent = false;
		}

		#endregion

		private void OnInputBoxTextChanged(object sender, RoutedEventArgs e)
		{
			var value = (sender as TextBox).Text;
			// Text that LocaleStringToDouble turns into NaN marks the box salmon and stops here,
			// so invalid input never reaches the matrix.
			var valueConvertedToDouble = Core.Helpers.LocaleStringToDouble(value);
			if (double.IsNaN(valueConvertedToDouble))
			{
				(sender as TextBox).Background = Brushes.Salmon;
				return;
			}
			else
				(sender as TextBox).Background = Brushes.White;
			// Values are only applied when someone listens, a matrix is assigned and the change did
			// not come from the control itself.
			if ((_dataChanged != null) && (!_noEvent) && (AssignedTransformMatrix != null))
			{
				var newMatrix = AssignedTransformMatrix;
				if (RelativeInputMode)
				{
					// The box is identified by its XAML name, so renaming a box in the markup
					// silently stops its value from being applied.
					switch ((sender as TextBox).Name)
					{
						case "InputA":
							newMatrix.A = valueConvertedToDouble;
							break;
						case "InputB":
							newMatrix.B = valueConvertedToDouble;
							break;
						case "InputC":
							newMatrix.C = valueConvertedToDouble;
							break;
						case "InputD":
							newMatrix.D = valueConvertedToDouble;
							break;
						case "InputE":
							newMatrix.E = valueConvertedToDouble;
							break;
						case "InputF":
							newMatrix.F = valueConvertedToDouble;
							break;
					}
					// Rewrite the other five boxes in dot form, leaving the one being typed in as it
					// is; guarded so these writes do not re-enter this branch.
					_noEvent = true;
					if (sender != InputA) InputA.Text = newMatrix.A.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
					if (sender != InputB) InputB.Text = newMatrix.B.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
					if (sender != InputC) InputC.Text = newMatrix.C.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
					if (sender != InputD) InputD.Text = newMatrix.D.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
					if (sender != InputE) InputE.Text = newMatrix.E.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
					if (sender != InputF) InputF.Text = newMatrix.F.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
					_noEvent = false;
				}
				else
				{
					switch ((sender as TextBox).Name)
					{
						case "InputA":
							newMatrix.Xx = valueConvertedToDouble;
							break;
						case "InputB":
							newMatrix.Yx = valueConvertedToDouble;
							break;
						case "InputC":
							newMatrix.Ox = valueConvertedToDouble;
							break;
						case "InputD":
							newMatrix.Xy = valueConvertedToDouble;
							break;
						case "InputE":
							newMatrix.Yy = valueConvertedToDouble;
							break;
						case "InputF":
							newMatrix.Oy = valueConvertedToDouble;
							break;
					}
					_noEvent = true;
					if (sender != InputA) InputA.Text = newMatrix.Xx.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
					if (sender != InputB) InputB.Text = newMatrix.Yx.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
					if (sender != InputC) InputC.Text = newMatrix.Ox.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
					if (sender != InputD) InputD.Text = newMatrix.Xy.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
					if (sender != InputE) InputE.Text = newMatrix.Yy.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
					if (sender != InputF) InputF.Text = newMatrix.Oy.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
					_noEvent = false;
				}
				// ReSharper disable PossibleNullReferenceException
				_dataChanged(this, new CoefficientsChangedEventArgs(newMatrix, false));
				// ReSharper restore PossibleNullReferenceException
			}
		}

		/// <summary>
		/// Polling explicitly covers the case where the same matrix instance is assigned again; WPF
		/// does not call the change callback when the new value equals the old one.
		/// </summary>
		internal void ForceReload(TransformMatrix transformMatrix)
		{
			AssignedTransformMatrix = transformMatrix;
			PollValues();
		}
	}
}
