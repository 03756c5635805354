/*
 * Generates a sampler kernel class from three user-edited strings: a display name returned by a
 * generated Name property, Prepare code receiving brightness, u, v, ppu, oversample and density,
 * and Calculate code receiving one input value. GenerateCode must run before Module.Compile, which
 * throws while the generated code is empty; ModuleManager then registers the instance as a
 * SamplerKernelBase.
 */
using System;
using System.Windows;

namespace Metaphysis.Core.Data.Customization
{
	public class SamplerKernel : Module
	{
		public SamplerKernel(string name) : base(name)
		{
			_moduleType = ModuleType.SamplerKernel;
		}

		public static readonly DependencyProperty DisplayNameProperty = 
				DependencyProperty.Register("DisplayName", typeof(string), typeof(SamplerKernel),
				new UIPropertyMetadata(""));
				
		public static readonly DependencyProperty PrepareCodeProperty = 
				DependencyProperty.Register("PrepareCode", typeof(string), typeof(SamplerKernel),
				new UIPropertyMetadata(""));

		public static readonly DependencyProperty CalculateCodeProperty = 
		        DependencyProperty.Register("CalculateCode", typeof(string), typeof(SamplerKernel),
		        new UIPropertyMetadata(""));
		
		public string DisplayName
		{
			get { return (string)GetValue(DisplayNameProperty); }
			set { SetValue(DisplayNameProperty, value); }
		}
		
		public string PrepareCode
		{
			get { return (string)GetValue(PrepareCodeProperty); }
			set { SetValue(PrepareCodeProperty, value); }
		}
		
		public string CalculateCode
		{
			get { return (string)GetValue(CalculateCodeProperty); }
			set { SetValue(CalculateCodeProperty, value); }
		}
			
		/// <summary>
		/// User code is inserted verbatim; backslashes, quotes and line breaks in DisplayName are
		/// escaped so the generated string literal stays valid.
		/// </summary>
		public override void GenerateCode()
		{
			// Example: a DisplayName of Soft "edge" becomes the literal "Soft \"edge\"";
			// backslashes are doubled first so the escapes added afterwards are not doubled again.
			_fullCode = Header()
				+ "public virtual string Name { get { return \"" + DisplayName.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"; } }\r\n"
				+ "public override void Prepare(double brightness, double u, double v, double ppu, double oversample, double density) {\r\n" + PrepareCode + "\r\n}\r\n"
				+ "public override void Calculate(double inputValue) {\r\n" + CalculateCode + "\r\n}\r\n"
				+ Footer();
		}
	}
}
