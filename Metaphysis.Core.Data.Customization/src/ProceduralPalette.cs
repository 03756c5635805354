/*
 * Wraps user code as the body of an overridden Calculate taking x and xMax and returning R, G and
 * B through out parameters, between the shared header and footer. The code is inserted verbatim,
 * so it must assign all three outputs to compile.
 */
using System.Windows;

namespace Metaphysis.Core.Data.Customization
{
	public class ProceduralPalette : Module
	{
		public static readonly DependencyProperty CalculateCodeProperty = 
			DependencyProperty.Register("CalculateCode", typeof(string), typeof(ProceduralPalette),
			new UIPropertyMetadata(""));

		public ProceduralPalette(string name) : base(name)
		{
			_moduleType = ModuleType.ProceduralPalette;
		}
		
		public string CalculateCode
		{
			get { return (string)GetValue(CalculateCodeProperty); }
			set { SetValue(CalculateCodeProperty, value); }
		}
			
		public override void GenerateCode()
		{
			_fullCode = Header()
				+ "protected override void Calculate(int x, int xMax, out double R, out double G, out double B) {\r\n" + CalculateCode + "\r\n}\r\n"
				+ Footer();
		}
	}
}
