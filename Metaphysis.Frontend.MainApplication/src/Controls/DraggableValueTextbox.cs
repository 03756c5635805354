/*
 * A WPF control with a caption label and a text box holding a double, which can be edited by
 * typing, by double-clicking to toggle between two preset values, or by pressing on the label and
 * dragging sideways. Dependency property callbacks keep the text, the star column widths and the
 * Min/Max range in step with Value, and OnContentChanged parses typed text back into Value. A drag
 * starts in OnLabelMouseDown, which subscribes to GlobalHookManager mouse events;
 * OnGlobalMouseMove turns horizontal travel across the root window's inset bounds into value
 * change and wraps the cursor at the edges, and OnGlobalMouseUp unsubscribes. The handlers only
 * work after OnApplyTemplate has hooked the template parts.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Drawing;
using Point = System.Windows.Point;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using Control = System.Windows.Controls.Control;
using TextBox = System.Windows.Controls.TextBox;
using Label = System.Windows.Controls.Label;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;

using Metaphysis.Core;
using Metaphysis.Frontend.EventProxy;

namespace Metaphysis.Frontend.MainApplication.Controls
{
    public class DraggableValueTextbox : Control
    {
        /// <summary>
        /// Template parts, null until OnApplyTemplate runs; the property callbacks can fire
        /// earlier, which is why they test _content and the columns for null.
        /// </summary>
        private Label _label;
        private TextBox _content;

		private ColumnDefinition _labelColumn;
		private ColumnDefinition _textColumn;

		#region Dragging members
        private bool _isDragging;
        private int _startScreenVerticalPosition;
        /// <summary>
        /// Net count of cursor wraps in the current drag: +1 each time the cursor is carried from
        /// the right edge to the left, -1 the other way; each wrap adds or removes one whole unit
        /// of Value.
        /// </summary>
        private int _totalAmountOfUnitsMoved;

        /// <summary>
        /// Screen area the drag cursor is kept inside, inset from the root window by
        /// OnRootWindowSizeChanged; its Left and Right are the wrap edges used by AlignCursor.
        /// </summary>
        private Rect _windowBounds = new Rect();
        /// <summary>
        /// Last cursor X seen by OnGlobalMouseMove; it starts at -1, so the first move handled only
        /// records the position and changes nothing.
        /// </summary>
        private int _previousDragCursorOffset = -1;
        /// <summary>
        /// Cursor X at mouse down minus the bounds' Left, so subtracting it in OnGlobalMouseMove
        /// leaves only the travel since the press.
        /// </summary>
        private int _startDelta;
        /// <summary>
        /// Value at mouse down; each drag step sets Value from this base rather than adding to the
        /// current Value.
        /// </summary>
        private double _startValue;
		#endregion

        #region Dependency properties
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
            "Caption",
            typeof(object),
            typeof(DraggableValueTextbox),
            new UIPropertyMetadata(null));


        /// <summary>
        /// OnValueChanged clamps and rounds only the text it shows; the stored Value stays as set.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value",
            typeof(double),
            typeof(DraggableValueTextbox),
            new UIPropertyMetadata(0.0, OnValueChanged));


        /// <summary>
        /// Star weights for the text and label columns; OnChildWidthChanged keeps the pair summing
        /// to 1, so the 0.5 defaults give equal halves.
        /// </summary>
        public static readonly DependencyProperty TextFieldWidthProperty = DependencyProperty.Register(
            "TextFieldWidth",
            typeof(double),
            typeof(DraggableValueTextbox),
            new UIPropertyMetadata(0.5, OnChildWidthChanged));


        public static readonly DependencyProperty LabelFieldWidthProperty = DependencyProperty.Register(
            "LabelFieldWidth",
            typeof(double),
            typeof(DraggableValueTextbox),
            new UIPropertyMetadata(0.5, OnChildWidthChanged));


        /// <summary>
        /// The default range is the whole double range, so nothing is clamped until a bound is set;
        /// OnConstraintChanged pulls Value inside a changed bound.
        /// </summary>
        public static readonly DependencyProperty MinimumValueProperty = DependencyProperty.Register(
            "MinimumValue",
            typeof(double),
            typeof(DraggableValueTextbox),
            new UIPropertyMetadata(double.MinValue, OnConstraintChanged));


        public static readonly DependencyProperty MaximumValueProperty = DependencyProperty.Register(
            "MaximumValue",
            typeof(double),
            typeof(DraggableValueTextbox),
            new UIPropertyMetadata(double.MaxValue,OnConstraintChanged));


        /// <summary>
        /// Digit count passed to Math.Round for shown and typed values; Math.Round accepts only 0
        /// to 15.
        /// </summary>
        public static readonly DependencyProperty NumericAccurancyProperty = DependencyProperty.Register(
            "NumericAccurancy",
            typeof(int),
            typeof(DraggableValueTextbox),
            new UIPropertyMetadata(3));



        /// <summary>
        /// EmptyValue and DefaultValue are the two values a double-click on the text toggles
        /// between, see OnContentDblClick.
        /// </summary>
        public static readonly DependencyProperty EmptyValueProperty = DependencyProperty.Register(
             "EmptyValue",
             typeof(double),
             typeof(DraggableValueTextbox),
             new UIPropertyMetadata(0.0));


        public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.Register(
             "DefaultValue",
             typeof(double),
             typeof(DraggableValueTextbox),
             new UIPropertyMetadata(1.0));
        #endregion

        /// <summary>
        /// Raised from OnContentChanged with the old Value and the new one, before Value is
        /// assigned; drags, double-clicks and code writes reach it only when the text written by
        /// OnValueChanged changes the text box.
        /// </summary>
        public event DynamicPropertyChanged<double> ValueChanged;


        static DraggableValueTextbox()
        {
            // Points the default style key at this type, so WPF looks up the theme style, and with
            // it the template, keyed by DraggableValueTextbox.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DraggableValueTextbox),
                new FrameworkPropertyMetadata(typeof(DraggableValueTextbox)));
        }

        public DraggableValueTextbox()
            : base()
        {
        }


        #region Properties
        public object Caption
        {
            get { return GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double TextFieldWidth
        {
            get { return (double)GetValue(TextFieldWidthProperty); }
            set { SetValue(TextFieldWidthProperty, value); }
        }

        public double LabelFieldWidth
        {
            get { return (double)GetValue(LabelFieldWidthProperty); }
            set { SetValue(LabelFieldWidthProperty, value); }
        }

        public double MinimumValue
        {
            get { return (double)GetValue(MinimumValueProperty); }
            set { SetValue(MinimumValueProperty, value); }
        }

        public double MaximumValue
        {
            get { return (double)GetValue(MaximumValueProperty); }
            set { SetValue(MaximumValueProperty, value); }
        }

        /// <summary>
        /// Converts LabelFieldWidth to and from pixels of ActualWidth. Example: with ActualWidth
        /// 200, LabelFieldWidth 0.3 reads as 60; setting 50 stores 0.25, and OnChildWidthChanged
        /// then sets TextFieldWidth to 0.75.
        /// </summary>
        public double LabelWidthInPixels
        {
            get { return LabelFieldWidth * ActualWidth; }
            set { LabelFieldWidth = value / ActualWidth; }
        }

        public int NumericAccurancy
        {
            get { return (int)GetValue(NumericAccurancyProperty); }
            set { SetValue(NumericAccurancyProperty, value); }
        }

        public double EmptyValue
        {
            get { return (double)GetValue(EmptyValueProperty); }
            set { SetValue(EmptyValueProperty, value); }
        }

        public double DefaultValue
        {
            get { return (double)GetValue(DefaultValueProperty); }
            set { SetValue(DefaultValueProperty, value); }
        }
        #endregion


        public override void OnApplyTemplate()
        {
            // The template must supply all four PART_ names with these types; the casts and the
            // unchecked uses below fail otherwise.
            _label = (Label)Template.FindName("PART_Label", this);
            _content = (TextBox)Template.FindName("PART_Content", this);
            // Value.ToString uses the current culture, so its decimal separator is swapped for a
            // dot before display.
            _content.Text = Value.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
            // From here on every text change, typed or written by OnValueChanged, runs
            // OnContentChanged.
            _content.TextChanged += new System.Windows.Controls.TextChangedEventHandler(OnContentChanged);

            _labelColumn = (ColumnDefinition)Template.FindName("PART_LabelColumn", this);
            _textColumn = (ColumnDefinition)Template.FindName("PART_TextColumn", this);

            // The columns are set here once; later width changes go through OnChildWidthChanged.
            _labelColumn.Width = new System.Windows.GridLength(LabelFieldWidth, System.Windows.GridUnitType.Star);
            _textColumn.Width = new System.Windows.GridLength(TextFieldWidth, System.Windows.GridUnitType.Star);
            _content.Text = Value.ToString().Replace(Core.Helpers.DecimalSeparator, ".");

            _label.MouseDown += new MouseButtonEventHandler(OnLabelMouseDown);
            _content.MouseDoubleClick += new MouseButtonEventHandler(OnContentDblClick);

            // Needs a Window ancestor when the template is applied. If the control is not under a
            // Window yet, such as in a popup, rootWindow is null and the bounds are left for the
            // first drag.
            Window rootWindow = FindRootWindow(this);
            if (rootWindow != null)
            {
                rootWindow.SizeChanged += new SizeChangedEventHandler(OnRootWindowSizeChanged);
                OnRootWindowSizeChanged(rootWindow, null);
            }

            base.OnApplyTemplate();
        }


        #region Dependency callbacks
        static void OnValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            DraggableValueTextbox instance = sender as DraggableValueTextbox;

            // Clamps into [MinimumValue, MaximumValue], then rounds. Example: range 0..10 and
            // NumericAccurancy 2 show 12.345 as 10 and 3.14159 as 3.14.
            double value = Math.Min(instance.MaximumValue, Math.Max(instance.MinimumValue, (double)e.NewValue));
            value = Math.Round(value, instance.NumericAccurancy);

            // Before OnApplyTemplate there is no text box; the value is kept and shown when the
            // template is applied.
            if (instance._content == null) return;
            instance._content.Text = value.ToString().Replace(Core.Helpers.DecimalSeparator, ".");
        }


        static void OnChildWidthChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (_lockFieldWidthUpdate) return;


            _lockFieldWidthUpdate = true;
            if (e.Property == LabelFieldWidthProperty)
            {
                // Keeps the pair summing to 1. Example: setting LabelFieldWidth to 0.3 sets
                // TextFieldWidth to 0.7.
                // The lock keeps the other callback out, so both columns are set here.
                sender.SetValue(TextFieldWidthProperty, 1.0 - (double)e.NewValue);
                        if ((sender as DraggableValueTextbox)._labelColumn != null)
            (sender as DraggableValueTextbox)._labelColumn.Width = new System.Windows.GridLength((double)e.NewValue, System.Windows.GridUnitType.Star);
                if ((sender as DraggableValueTextbox)._textColumn != null)
                    (sender as DraggableValueTextbox)._textColumn.Width = new System.Windows.GridLength(1.0 - (double)e.NewValue, System.Windows.GridUnitType.Star);
            }
            else
            {
                // Mirror of the branch above: setting TextFieldWidth to 0.6 sets LabelFieldWidth
                // to 0.4 and the columns to 0.6 and 0.4.
                sender.SetValue(LabelFieldWidthProperty, 1.0 - (double)e.NewValue);

                if ((sender as DraggableValueTextbox)._textColumn != null)
                    (sender as DraggableValueTextbox)._textColumn.Width = new System.Windows.GridLength((double)e.NewValue, System.Windows.GridUnitType.Star);
                if ((sender as DraggableValueTextbox)._labelColumn != null)
                    (sender as DraggableValueTextbox)._labelColumn.Width = new System.Windows.GridLength(1.0 - (double)e.NewValue, System.Windows.GridUnitType.Star);
            }

            
            _lockFieldWidthUpdate = false;
        }


        static void OnConstraintChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            DraggableValueTextbox instance = sender as DraggableValueTextbox;

            // Only raising the minimum or lowering the maximum moves Value. Example: with Value 2,
            // setting MinimumValue to 5 gives Value 5, while setting it to -5 leaves 2.
            if (e.Property == MinimumValueProperty)
            {
                instance.Value = Math.Max(instance.Value, (double)e.NewValue);
                return;
            }
            if (e.Property == MaximumValueProperty)
            {
                instance.Value = Math.Min(instance.Value, (double)e.NewValue);
                return;
            }
        }
        #endregion


        /// <summary>
        /// Walks up the visual tree one parent at a time and returns the first Window, or null when
        /// the top is reached without one.
        /// </summary>
        private static Window FindRootWindow(DependencyObject child)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            if (parent == null) return null;

            Window window = parent as Window;
            if (window != null) return window;

            return FindRootWindow(parent);
        }


        #region Event handlers
        #region Dragging
        private void OnGlobalMouseUp(object sender, MouseEventArgs e)
        {
            // The hook handlers added at mouse down are removed again, so they don't pile up.
            GlobalHookManager.MouseMove -= new System.Windows.Forms.MouseEventHandler(OnGlobalMouseMove);
            GlobalHookManager.MouseUp -= new System.Windows.Forms.MouseEventHandler(OnGlobalMouseUp);
            // Once the flag is cleared, any hook move still delivered returns at once.
            _isDragging = false;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Arrow;
            _content.Cursor = System.Windows.Input.Cursors.Arrow;

            _startScreenVerticalPosition = 0;
            // The wrap count restarts, so the next drag builds only on its own _startValue.
            _totalAmountOfUnitsMoved = 0;
        }


        private void OnGlobalMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging) return;

            bool reset, avoidCalculateDelta;
            // AlignCursor pins Y to the control's middle and wraps X at the bounds, counting each
            // wrap in _totalAmountOfUnitsMoved.
            System.Drawing.Point pt = AlignCursor(out reset, out avoidCalculateDelta);

            if (reset)
            {
                GlobalHookManager.FinishHandling = true;
                // Moves the system cursor to the aligned point when it differs from where the
                // cursor is.
                System.Windows.Forms.Cursor.Position = pt;
            }

            // After a wrap the jump is not counted as travel; the next move computes from the new
            // position, with the wrap count already changed.
            if (avoidCalculateDelta) return;
            int mouseOffset = e.X;


            if (_previousDragCursorOffset > 0)
            {
                // Travel since the press in pixels, because _startDelta holds press X minus Left.
                // Example: Left 100, Width 800, press at X 500 with Value 2; the cursor at 700
                // gives 200 px, 0.25 and Value 2.25.
                double offsetFromLeftSide = mouseOffset - _windowBounds.Left - _startDelta;
                double windowWidth = _windowBounds.Width;

                double percentage = offsetFromLeftSide / windowWidth;
                // One window width of travel is one unit. Continuing the example, at X 900 Value
                // is 2.5; after a wrap to 104 with the count at 1, (104-100-400)/800 is -0.495, so
                // Value is 2.505 and the drag carries on smoothly.
                Value = percentage + _totalAmountOfUnitsMoved + _startValue;
            }
            _previousDragCursorOffset = mouseOffset;
        }


        private void OnLabelMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The bounds are read again from the window, which may have moved or had no size yet.
            Window rootWindow = FindRootWindow(this);
            if (rootWindow != null)
                OnRootWindowSizeChanged(rootWindow, null);
            _content.Cursor = System.Windows.Input.Cursors.SizeWE;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.SizeWE;
            _startScreenVerticalPosition = System.Windows.Forms.Cursor.Position.Y;
            _startDelta = System.Windows.Forms.Cursor.Position.X - (int)_windowBounds.Left;
            _startValue = Value;

            _isDragging = true;
            // Handlers are added on every mouse down and removed on the mouse up.
            GlobalHookManager.MouseMove += new System.Windows.Forms.MouseEventHandler(OnGlobalMouseMove);
            GlobalHookManager.MouseUp += new System.Windows.Forms.MouseEventHandler(OnGlobalMouseUp);
        }


        /// <summary>
        /// Keeps a frame inset: 4 px at the sides, 32 px at the top and 8 px at the bottom. The
        /// first call sets only the size, so Left and Top stay 0 until a real resize or a drag.
        /// </summary>
        private void OnRootWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Window window = sender as Window;

            // A zero width or height marks bounds that were never set; window.Width and Height are
            // used then, and ActualWidth and ActualHeight afterwards.
            if (_windowBounds.Width * _windowBounds.Height == 0)
            {
                _windowBounds.Width = window.Width - 8;
                _windowBounds.Height = window.Height - 40;
                return;
            }

            _windowBounds = new Rect(window.Left + 4, window.Top + 32, window.ActualWidth - 8, window.ActualHeight - 40);
        }


        private System.Drawing.Point AlignCursor(out bool reset, out bool avoidCalculateDelta)
        {
            System.Drawing.Point ptCurrent = System.Windows.Forms.Cursor.Position;
            System.Drawing.Point ptRefined = new System.Drawing.Point(ptCurrent.X, ptCurrent.Y);
            int windowLeft = (int)_windowBounds.Left;
            int windowRight = (int)_windowBounds.Right;


            // Y is pinned to the vertical middle of this control on screen, so vertical motion
            // during a drag is undone.
            ptRefined.Y = (int)this.PointToScreen(new Point(0, ActualHeight / 2)).Y;

            avoidCalculateDelta = false;
            // Left edge: the cursor reappears near the right edge, keeping how far past the edge
            // it was. Example: Left 100, Right 900 and X 98 give 900 + 2 - 4 = 898, and the count
            // drops by one.
            if (ptRefined.X <= windowLeft)
            {
                ptRefined.X = windowRight + (windowLeft - ptRefined.X) - 4;
                avoidCalculateDelta = true;
                _totalAmountOfUnitsMoved--;
            }
            else if (ptRefined.X >= windowRight)
            {
                // Right edge: the cursor goes to 4 px inside the left edge and the count rises by
                // one.
                ptRefined.X = windowLeft + 4;
                avoidCalculateDelta = true;
                _totalAmountOfUnitsMoved++;
            }

            // True when X wrapped or Y differs from the pinned row, which tells the caller to move
            // the cursor.
            reset = ptCurrent.X != ptRefined.X || !(ptCurrent.Y == ptRefined.Y);
            return ptRefined;
        }
        #endregion


        private void OnContentChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // A trailing dot means a decimal is still being typed, so text such as '3.' is left
            // unparsed.
            if (_content.Text.EndsWith(".")) return;
            double value = Metaphysis.Core.Helpers.LocaleStringToDouble(_content.Text);

            // A NaN result leaves Value and the text untouched.
            if (!double.IsNaN(value))
            {
                // Out-of-range input is clamped, rounded and written back with the caret kept
                // where it was. Example: with a range of 0..1, typing '5' becomes '1'.
                if (value < MinimumValue || value > MaximumValue)
                {
                    value = Math.Round(Math.Min(MaximumValue, Math.Max(MinimumValue, value)), NumericAccurancy);
                    int pos = _content.SelectionStart;
                    _content.Text = value.ToString().Replace(Metaphysis.Core.Helpers.DecimalSeparator, ".");
                    _content.SelectionStart = pos;


                    // The event gets Value before the assignment as the old value.
                    if (ValueChanged != null)
                        ValueChanged(this, Value, value);
                    // Setting Value runs OnValueChanged, which writes the rounded value back into
                    // the text.
                    Value = value;
                    return;
                }


                // In-range input is assigned as parsed, without rounding; OnValueChanged then
                // shows it rounded.
                if (ValueChanged != null)
                    ValueChanged(this, Value, value);
                Value = value;
            }
        }


        private void OnContentDblClick(object sender, MouseButtonEventArgs e)
        {
            double defaultValueInternal = DefaultValue;
            double emptyValueInternal = EmptyValue;
            double valueInternal = Value;

            // Equal presets would make the toggle do nothing, so 0 and 1 are used instead.
            if (emptyValueInternal == defaultValueInternal)
            {
                defaultValueInternal = 1.0;
                emptyValueInternal = 0.0;
            }

            // Any value other than the empty one goes to empty, and the empty one goes to the
            // default. Example: EmptyValue 0, DefaultValue 1 and Value 0.4 give 0, and a second
            // double-click gives 1.
            if (valueInternal != emptyValueInternal) valueInternal = emptyValueInternal;
            else valueInternal = defaultValueInternal;

            Value = valueInternal;

            // Moves the caret to the end of the text, which OnValueChanged rewrites when Value
            // changes.
            _content.SelectionStart = _content.Text.Length;
        }
        #endregion


        /// <summary>
        /// Re-entry guard for OnChildWidthChanged; it is static, so one flag serves every instance.
        /// </summary>
        private static bool _lockFieldWidthUpdate = false;
    }
}
