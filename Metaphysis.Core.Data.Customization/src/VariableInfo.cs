/*
 * Describes one user parameter of a custom variation: its name, how it is edited and its default
 * value, held in dependency properties that default to "unnamed", Float and 0. CustomVariation
 * declares a double field per variable, registers it in the generated constructor with its default
 * and edit mode, reads it back in Prepare and saves it as "name,mode,value".
 */
using System.Windows;

namespace Metaphysis.Core.Data.Customization
{
    public class VariableInfo : DependencyObject
    {
		public static readonly DependencyProperty NameProperty = 
		        DependencyProperty.Register("Name", typeof(string), typeof(VariableInfo),
		        new UIPropertyMetadata("unnamed"));

		public static readonly DependencyProperty EditModeProperty = 
		        DependencyProperty.Register("EditMode", typeof(VariableEditMode), typeof(VariableInfo),
		        new UIPropertyMetadata(VariableEditMode.Float));

		public static readonly DependencyProperty DefaultValueProperty = 
		        DependencyProperty.Register("DefaultValue", typeof(double), typeof(VariableInfo),
		        new UIPropertyMetadata((double)0));

        public string Name
        {
            get { return (string)GetValue(NameProperty); }
            set { SetValue(NameProperty, value); }
        }
		
        public VariableEditMode EditMode
        {
            get { return (VariableEditMode)GetValue(EditModeProperty); }
            set { SetValue(EditModeProperty, value); }
        }
		
        public double DefaultValue
        {
            get { return (double)GetValue(DefaultValueProperty); }
            set { SetValue(DefaultValueProperty, value); }
        }

        /// <summary>
        /// Used by the loader, which fills the properties one at a time and leaves an invalid mode
        /// or default at its default.
        /// </summary>
        public VariableInfo() { }

        /// <summary>
        /// Leaves EditMode at its Float default.
        /// </summary>
        public VariableInfo(string name, double defaultValue)
        {
            Name = name;
            DefaultValue = defaultValue;
        }

        public VariableInfo(string name, double defaultValue, VariableEditMode editMode)
        {
            Name = name;
            DefaultValue = defaultValue;
            EditMode = editMode;
        }
    }
}
