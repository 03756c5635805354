/*
 * Holds a user-defined variation as prepare and calculate code plus lists of globals and
 * variables, turns it into C# class source for Module.Compile, and reads and writes it in a tagged
 * text format. GenerateCode declares a double field per unique variable and global, a constructor
 * registering each variable, a Prepare that reads the variables before the user's prepare code,
 * and a Calculate wrapping the user's calculate code. LoadFromFile and SaveToFile share the
 * section layout and the version 1 header.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using Path = System.IO.Path;

namespace Metaphysis.Core.Data.Customization
{
	public class CustomVariation : Module
	{
		/// <summary>
		/// One parsed tag line: the word after "&lt;?" and the ';'-separated text after the first
		/// space.
		/// </summary>
		private struct TagInfo
		{
			public string           Name;
			public List<string>     Params;
		}
		
		/// <summary>
		/// Example: "&lt;?header Foo;1&gt;" loses "&lt;?", giving "header Foo;1&gt;"; the
		/// characters before the first space form Name "header", and the rest up to '&gt;' gives
		/// Params ["Foo", "1"]. The loop stops one character short of the end, where a well-formed
		/// tag holds its '&gt;'. With no space, Params stays empty.
		/// </summary>
		private TagInfo ParseTag(string line)
		{
			TagInfo r;
			r = new TagInfo();
			
			bool isName   = false; // False = name, True = params
			string param  = "";
			
			r.Params = new List<string>();
			r.Name   = "";
			
			line = line.Substring(2).Trim();
			for (int p = 0; p < line.Length - 1; ++p)
			{
				if (line[p] == '>')
					break;
				else if (!isName)
					if (line[p] == ' ')
						isName = true;
					else
						r.Name += line[p];
				else
					param += line[p];
			}
			
			if (!string.IsNullOrEmpty(param))
				r.Params = new List<string>(param.Split(';'));
			
			return r;
		}
		
		#region Initialization
		public CustomVariation(string name) : base(name)
		{
			_moduleType = ModuleType.Variation;
		}
		
		#endregion
		
		#region Properties
		public static readonly DependencyProperty PrepareCodeProperty = 
				DependencyProperty.Register("PrepareCode", typeof(string), typeof(CustomVariation),
				new UIPropertyMetadata(""));
				
		public static readonly DependencyProperty CalculateCodeProperty = 
				DependencyProperty.Register("CalculateCode", typeof(string), typeof(CustomVariation),
				new UIPropertyMetadata(""));
		
		public ObservableCollection<GlobalInfo> Globals         = new ObservableCollection<GlobalInfo>();
		
		public ObservableCollection<VariableInfo> Variables     = new ObservableCollection<VariableInfo>();
		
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
		#endregion
		
		#region Code generation, compilation, loading & saving
		public override void GenerateCode()
		{
			string f       = "        private double ";
			string prepare = "";
			string vars    = "";
			
			// Generated code to both read the variables and globals from the map, and initialize the declared parameters
			
			List<string> names = new List<string>();
			// Variable names are deduplicated ignoring case, so only the first of "Amp" and "amp"
			// gets a field, a registration and a read.
			foreach (VariableInfo v in Variables)
			{
				if (!names.Contains(v.Name.ToLower()))
				{
					string editMode = "VariableEditMode.Float";
					switch (v.EditMode)
					{
						case VariableEditMode.Float:
                            editMode = "VariableEditMode.Float";
							break;
						case VariableEditMode.FloatNonNegative:
                            editMode = "VariableEditMode.FloatNonNegative";
							break;
						case VariableEditMode.Integer:
                            editMode = "VariableEditMode.Integer";
							break;
						case VariableEditMode.IntegerNonZero:
                            editMode = "VariableEditMode.IntegerNonZero";
							break;
					}
					
					// Defaults are written with '.' as the decimal separator so the generated
					// literal compiles in any locale, e.g. 0,5 becomes 0.5.
					vars += "            RegisterVariable(this, \"" + v.Name + "\", " + v.DefaultValue.ToString().Replace(Helpers.DecimalSeparator, ".") + ", " + editMode + ");\r\n";
					prepare += "            " + v.Name + " = vread(\"" + v.Name + "\");\r\n";
					f  += v.Name + ", ";
					names.Add(v.Name.ToLower());
				}
			}
			
			foreach (GlobalInfo g in Globals)
			{
				// Unlike variables, globals are compared case-sensitively; one named like a
				// variable is left out, since the variable declares that field.
				if (!names.Contains(g.Name))
				{
					f      += g.Name + " = " + g.Value.ToString().Replace(Helpers.DecimalSeparator, ".") + ", ";
					names.Add(g.Name);
				}
			}
			
			// Example: variable amp and global k = 2 give "private double amp, k = 2, ", which
			// after trimming, re-indenting and dropping the trailing comma reads "private double
			// amp, k = 2".
			f   = "        " + f.Trim();
			if (f.EndsWith(","))
				f = f.Substring(0, f.Length - 1);

			// With no fields a bare "private double" would not compile, so only the constructor is
			// emitted; it takes its name from _name, as the class in Header does.
			if (this.Globals.Count == 0 && this.Variables.Count == 0)
				f = "        public " + _name + "() {\r\n" + vars + "        }";
			else
				f  += ";\r\n        public " + _name + "() {\r\n" + vars + "        }";
			// end of generated constructor
			
			string prep = PrepareCode.Replace("\t", "    ");
			string calc = CalculateCode.Replace("\t", "    ");
			
			prep = "            " + prep.Replace("\n", "\n            ");
			calc = "            " + calc.Replace("\n", "\n            ");
			
			_fullCode = Header() + f + "\r\n        public override void Prepare() {\r\n"
				+ prepare + "\r\n"
				+ prep + "\r\n        }\r\n        public override void Calculate(double x, double y, ref double sum_x, ref double sum_y) {\r\n"
				+ calc + "\r\n        }\r\n"
				+ Footer();
		}
		
		/// <summary>
		/// Returns false if the file is missing, empty or is an older format (header version other
		/// than 1); an older format also clears all code and lists.
		/// </summary>
		public bool LoadFromFile(string fileName)
		{
			if (!File.Exists(fileName))
				return false;
			
			List<string> lines = new List<string>(File.ReadAllLines(fileName, Encoding.Default));
			int mode = 0; // 0 = Prepare, 1 = Calculate, 2 = Globals, 3 = Variables
			string currentLine = "";

			if (lines.Count == 0)
				return false;

			// Makes sure the last section is flushed by ending on a tag line.
			if (!lines[lines.Count - 1].TrimStart().StartsWith("<?"))
				lines.Add("<?end>"); // Add a dummy line starting with an ending tag if it isn't added already

			// Body lines accumulate in currentLine; each tag line first stores that text into the
			// section chosen by mode, then switches mode, so text before the first tag goes to
			// PrepareCode.
			for (int l = 0; l < lines.Count; ++l)
			{
				string line   = lines[l].Replace("\r", "");
				string trimmedLine = lines[l].TrimStart();
				
				if (trimmedLine.StartsWith("<?"))
				{
					// Save prior code to the right place
					if (mode < 2) // Only check these in prepare and calculate modes
					{
						// Each body line was appended with "\n", so removing the last one keeps
						// stored code from gaining a trailing line break.
						if (currentLine.EndsWith("\n"))
							currentLine = currentLine.Substring(0, currentLine.Length - 1);
						
						currentLine = currentLine.Replace("\n", "\r\n"); // Force \r\n
					}
					
					switch (mode)
					{
						case 0:
                            PrepareCode = currentLine; break;
						case 1:
                            CalculateCode = currentLine; break;
						case 2:
							Globals.Clear();
							// Line breaks are dropped before splitting, so entries may span lines;
							// each must be "name,value", other shapes are skipped, and a NaN value
							// leaves Value at 0.
							foreach (string defaultInfo in currentLine.Replace("\r", "").Replace("\n", "").Split(';'))
							{
								if (!string.IsNullOrEmpty(defaultInfo))
								{
									string[] parts = defaultInfo.Split(',');
									if (parts.Length == 2)
									{
										GlobalInfo gi = new GlobalInfo();
										gi.Name  = parts[0];
										double val = Helpers.LocaleStringToDouble(parts[1]);
										if (!double.IsNaN(val))
											gi.Value  = val;
										this.Globals.Add(gi);
									}
								}
							}
							break;
							
						case 3:
							Variables.Clear();
							foreach (string varInfo in currentLine.Replace("\r", "").Replace("\n", "").Split(';'))
							{
								if (!string.IsNullOrEmpty(varInfo))
								{
									string[] parts = varInfo.Split(',');
									// Entries need exactly three parts: name, edit mode as an
									// integer from 0 to 3, default value; a bad mode keeps Float
									// and a NaN default keeps 0.
									if (parts.Length == 3)
									{
										VariableInfo vi = new VariableInfo();
                                        vi.Name = parts[0];
										int val;
										if (int.TryParse(parts[1], out val) && val >= 0 && val <= 3)
											vi.EditMode = (VariableEditMode)val;
										double doubleVal = Helpers.LocaleStringToDouble(parts[2]);
										if (!double.IsNaN(doubleVal))
											vi.DefaultValue  = doubleVal;
										this.Variables.Add(vi);
									}
								}
							}
							break;
					}
					
					// Tag names match ignoring case; unknown ones such as the appended "<?end>"
					// only flush the previous section and keep the mode.
					TagInfo t = ParseTag(trimmedLine);
					switch (t.Name.ToLower())
					{
						case "prepare":   mode = 0; break;
						case "calculate": mode = 1; break;
						case "globals":   mode = 2; break;
						case "variables": mode = 3; break;
						case "header":
							if (t.Params.Count > 0)
							{
								// Sets the internal name used by Header, CreateInstance and
								// FullName directly, without going through the Name property.
								_name = t.Params[0];
								
								// An empty name becomes "H" plus sixteen hex digits built from the
								// clock ticks and a random number.
								if (_name == "")
								    _name = "H" + (DateTime.Now.Ticks + new Random((int)DateTime.Now.Ticks).Next()).ToString("X16");
							}
							if (t.Params.Count > 1)
							{
								int val;
								
								// A version that does not parse as an integer is ignored and
								// loading continues.
								if (int.TryParse(t.Params[1], out val) && val != 1)
								{
									PrepareCode = "";
									CalculateCode = "";
									Globals.Clear();
									Variables.Clear();
									_moduleType = ModuleType.Variation;
									return false; // It's an older style variation
								}
							}
							break;
					}
					
					currentLine = "";
				}
				else
				{
					currentLine  += line + "\n";
				}
			}
			return true;
		}
		
		public bool SaveToFile(string fileName)
		{
			string code = "<?header " + this._name + ";1>\r\n";
			string vars = "";

			string prepare = PrepareCode.Replace("\t", "    ");
			string calc    = CalculateCode.Replace("\t", "    ");
						
			// Each variable is written on its own line as "name,mode,value;" with the edit mode as
			// its integer, matching what LoadFromFile splits.
			foreach (VariableInfo v in Variables)
				vars += v.Name + "," + ((int)v.EditMode).ToString() + "," + v.DefaultValue.ToString().Replace(Helpers.DecimalSeparator, ".") + ";\r\n";
			
			// Only the last separator is removed; with no variables the section is an empty line,
			// which the loader skips.
			if (vars.EndsWith(";\r\n"))
				vars = vars.Substring(0, vars.Length - 3);
			
			code += "<?variables>\r\n" + vars + "\r\n";
			
			vars = "";
			foreach (GlobalInfo g in Globals)
				vars += g.Name + "," + g.Value.ToString().Replace(Helpers.DecimalSeparator, ".") + ";";
			
			if (vars.EndsWith(";"))
				vars = vars.Substring(0, vars.Length - 1);
			
			code += "<?globals>\r\n" + vars + "\r\n";
			code += "<?prepare>\r\n" + prepare + "\r\n";
			// The calculate section comes last with no closing tag; the loader appends "<?end>" to
			// flush it.
			code += "<?calculate>\r\n" + calc + "\r\n";
			
			try {
				File.WriteAllText(fileName, code, Encoding.Default);
			}
			catch (Exception) {
				return false;
			}
			return true;
		}
		#endregion
	}
}
