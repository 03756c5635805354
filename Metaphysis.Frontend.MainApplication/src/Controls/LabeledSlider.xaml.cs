/*
 * A slider and a text box kept in step with one double, Value, which is clamped to
 * RangeMin..RangeMax and rounded to Accurancy digits, plus Output, which tracks Value times
 * OutputMultiplier in both directions. Property callbacks push Value into sldValue, txtValue and
 * Output, and the slider and text handlers push user input back into Value. The instance flag
 * _lockTextboxUpdate is held while one side writes the other, so the handlers ignore writes made
 * by OnValueChange or by themselves.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Metaphysis.Frontend.MainApplication.Controls
{
    public partial class LabeledSlider
    {
        /// <summary>
        /// True while one path is writing the slider or the text; both UI handlers do nothing while
        /// it is set.
        /// </summary>
        bool _lockTextboxUpdate;


        public LabeledSlider()
        {
            InitializeComponent();
        }


        #region Dependency properties

        public double RangeMin
        {
            get { return (double)GetValue(RangeMinProperty); }
            set { SetValue(RangeMinProperty, value); }
        }

        public double RangeMax
        {
            get { return (double)GetValue(RangeMaxProperty); }
            set { SetValue(RangeMaxProperty, value); }
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public int Accurancy
        {
            get { return (int)GetValue(AccurancyProperty); }
            set { SetValue(AccurancyProperty, value); }
        }

        public double Output
        {
            get { return (double)GetValue(OutputProperty); }
            set { SetValue(OutputProperty, value); }
        }

        public double OutputMultiplier
        {
            get { return (double)GetValue(OutputMultiplierProperty); }
            set { SetValue(OutputMultiplierProperty, value); }
        }

        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }



        /// <summary>
        /// Changing a bound first moves Value inside it, then sets the slider's matching limit.
        /// </summary>
        public static readonly DependencyProperty RangeMinProperty = DependencyProperty.Register("RangeMin", typeof(double), typeof(LabeledSlider), 
            new UIPropertyMetadata(0.0, OnRangeMinChange));


        public static readonly DependencyProperty RangeMaxProperty = DependencyProperty.Register("RangeMax", typeof(double), typeof(LabeledSlider),
            new UIPropertyMetadata(1.0, OnRangeMaxChange));


        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(LabeledSlider),
            new UIPropertyMetadata(0.0, OnValueChange));


        public static readonly DependencyProperty AccurancyProperty = DependencyProperty.Register("Accurancy", typeof(int), typeof(LabeledSlider),
            new UIPropertyMetadata(3, OnAccurancyChange));


        public static readonly DependencyProperty OutputMultiplierProperty = DependencyProperty.Register("OutputMultiplier", typeof(double), typeof(LabeledSlider),
            new UIPropertyMetadata(1.0, OnOutputMultiplierChange));


        public static readonly DependencyProperty OutputProperty = DependencyProperty.Register("Output", typeof(double), typeof(LabeledSlider),
            new UIPropertyMetadata(0.0, OnOutputChange));


        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register("Caption", typeof(string), typeof(LabeledSlider),
            new UIPropertyMetadata("Value", OnCaptionChange));
        #endregion


        #region Property callbacks

        private static void OnRangeMinChange(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            LabeledSlider instance = sender as LabeledSlider;

            if (instance.Value < (double)args.NewValue) instance.Value = (double)args.NewValue;
            instance.sldValue.Minimum = (double)args.NewValue;
        }

        private static void OnRangeMaxChange(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            LabeledSlider instance = sender as LabeledSlider;

            if (instance.Value > (double)args.NewValue) instance.Value = (double)args.NewValue;

            instance.sldValue.Maximum = (double)args.NewValue; 
        }

        private static void OnValueChange(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            LabeledSlider instance = sender as LabeledSlider;

            // Held through the writes below, so OnSliderValueChanged and OnInputBoxTextChanged
            // ignore them.
            instance._lockTextboxUpdate = true;

            double newValue = (double)args.NewValue;
            // Only the slider, the text and Output get the clamped number; the stored Value keeps
            // what was set.
            if (newValue < instance.RangeMin) newValue = instance.RangeMin;
            if (newValue > instance.RangeMax) newValue = instance.RangeMax;

            instance.sldValue.Value = newValue;
            // The lock keeps the slider handler out, so the text box is written here.
            instance.txtValue.Text = Core.Helpers.LocaleDoubleToString(Math.Round(newValue, instance.Accurancy));

            // Output is Value times the multiplier, and OnOutputChange then writes Output divided
            // by the multiplier back into Value. Example: Value 0.5 with multiplier 100 gives
            // Output 50.
            instance.SetValue(OutputProperty, newValue * instance.OutputMultiplier);

            instance._lockTextboxUpdate = false;
        }

        private static void OnAccurancyChange(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            LabeledSlider instance = sender as LabeledSlider;

            int newAccurancy = (int)args.NewValue;

            // Rounds the slider's value and both limits to the new digit count; Math.Round takes 0
            // to 15 digits.
            instance.sldValue.Value = Math.Round(instance.sldValue.Value, newAccurancy);
            instance.sldValue.Minimum = Math.Round(instance.sldValue.Minimum, newAccurancy);
            instance.sldValue.Maximum = Math.Round(instance.sldValue.Maximum, newAccurancy);
        }

        private static void OnOutputMultiplierChange(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            LabeledSlider instance = sender as LabeledSlider;

            double newMultiplier = (double)args.NewValue;

            // Output follows the new multiplier. Example: Value 0.2 with multiplier 50 gives
            // Output 10.
            instance.SetValue(OutputProperty, newMultiplier * instance.Value);
        }

        private static void OnOutputChange(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            LabeledSlider instance = sender as LabeledSlider;

            // Example: with OutputMultiplier 100, setting Output to 20 sets Value to 0.2.
            double newOutput = (double)args.NewValue;

            // Reverses the multiplier. A multiplier of 0 can't be reversed, so Value is kept.
            if (instance.OutputMultiplier != 0)
                instance.SetValue(ValueProperty, newOutput / instance.OutputMultiplier);
        }

        private static void OnCaptionChange(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            LabeledSlider slider = (LabeledSlider)sender;
            slider.lblCaption.Content = (string)args.NewValue;
        }
        #endregion


        #region Event handlers
        private void OnInputBoxTextChanged(object sender, RoutedEventArgs e)
        {
            // Skips text writes made while the flag is held, such as OnValueChange filling
            // txtValue.
            if (!_lockTextboxUpdate)
            {
                _lockTextboxUpdate = true;
                TextBox textBox = sender as TextBox;

                double oldValue = 0d;
                    oldValue = Value;

                double newValue = Core.Helpers.LocaleStringToDouble(textBox.Text);
                // Text that cannot be parsed is replaced by the current Value.
                if (double.IsNaN(newValue))
                {
                    textBox.Text = Core.Helpers.LocaleDoubleToString(oldValue);
                    _lockTextboxUpdate = false;
                    return;
                }

                // Rounds, then clamps. Example: Accurancy 2 and RangeMax 1 turn the text '1.237'
                // into 1.24, then 1.
                newValue = Math.Round(newValue, Accurancy);
                newValue = Math.Min(newValue, RangeMax);
                newValue = Math.Max(newValue, RangeMin);

                Value = newValue;
                textBox.Text = Core.Helpers.LocaleDoubleToString(newValue);
                _lockTextboxUpdate = false;
            }
        }

        private void OnSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider moves made by OnValueChange hold the flag, so only other moves are handled
            // and reported.
            if (!_lockTextboxUpdate)
            {
                _lockTextboxUpdate = true;
                Slider slider = sender as Slider;
                double newValue = slider.Value;

                newValue = Math.Round(newValue, Accurancy);
                newValue = Math.Min(newValue, RangeMax);
                newValue = Math.Max(newValue, RangeMin);

                // Writes the rounded value back so the thumb snaps to Accurancy digits.
                sldValue.Value = newValue;
                txtValue.Text = Core.Helpers.LocaleDoubleToString(newValue); ;
                Value = newValue;
                _lockTextboxUpdate = false;

                // Raised after Value is updated, with this control as sender and the slider's own
                // event args.
                if (SliderValueChanged != null)
                    SliderValueChanged(this, e);
            }
        }


        public event MouseButtonEventHandler SliderMouseDown;
        /// <summary>
        /// Re-raises the slider's mouse down with this control as sender.
        /// </summary>
        private void OnValueMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (SliderMouseDown != null)
                SliderMouseDown(this, e);
        }

        public event MouseButtonEventHandler SliderMouseUp;
        /// <summary>
        /// Re-raises the slider's mouse up with this control as sender.
        /// </summary>
        private void OnValueMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (SliderMouseUp != null)
                SliderMouseUp(this, e);
        }

        public event RoutedPropertyChangedEventHandler<double> SliderValueChanged;
        #endregion
    }
}
