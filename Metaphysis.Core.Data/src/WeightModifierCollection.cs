/*
 * Keeps a list of numbers parsed from space-separated text. Entries for which LocaleStringToDouble
 * returns NaN are dropped, so later values move up a position. ToXMLAttributeData writes them back
 * with ScalarToString, while ToString uses default double formatting.
 */
using System;
using System.Collections.ObjectModel;

namespace Metaphysis.Core.Data
{
    public class WeightModifierCollection : ObservableCollection<double>
    {
        public WeightModifierCollection() { }

        public WeightModifierCollection(string indata)
        {
            string[] array = indata.Split(' ');
            if (array != null)
            {
                int n = 0;
                for (n = 0; n < array.Length; n++)
                {
                    double scalar = Helpers.LocaleStringToDouble(array[n]);
                    if (!double.IsNaN(scalar))
                        Add(scalar);
                }
            }
        }

        public override string ToString()
        {
            string result = "";
            for (int i = 0; i < Count; i++)
                result += this[i] + " ";
            return result.Trim();
        }

        public string ToXMLAttributeData()
        {
            string result = "";
            int n = 1;
            foreach (double item in this)
            {
                result += Helpers.ScalarToString(item);
                // A space follows every item except the last, so no trailing space is left.
                if (n < Count) result += " ";
                n++;
            }
            return result;
        }
    }
}
