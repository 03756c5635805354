/*
 * A named double value held in dependency properties, defaulting to "unnamed" and 0.
 * CustomVariation turns each one into an initialized double field of the generated class and saves
 * it as a "name,value" pair.
 */
using System.Windows;

namespace Metaphysis.Core.Data.Customization
{
    public class GlobalInfo : DependencyObject
    {
        public static readonly DependencyProperty NameProperty = 
                DependencyProperty.Register("Name", typeof(string), typeof(GlobalInfo),
                new UIPropertyMetadata("unnamed"));
		
        public static readonly DependencyProperty ValueProperty = 
                DependencyProperty.Register("Value", typeof(double), typeof(GlobalInfo),
                new UIPropertyMetadata((double)0));

        public string Name
        {
            get { return (string)GetValue(NameProperty); }
            set { SetValue(NameProperty, value); }
        }
		
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Used by the loader, which sets Name first and sets Value only when the parsed number is
        /// not NaN.
        /// </summary>
        public GlobalInfo() { }

        public GlobalInfo(string name, double value)
        {
            Name = name;
            Value = value;
        }
    }
}
