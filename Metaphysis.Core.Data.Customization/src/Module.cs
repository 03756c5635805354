using System;
using System.Windows;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using Microsoft.CSharp;
using System.Reflection;

namespace Metaphysis.Core.Data.Customization
{
	/// <summary>
	/// Base for every scripted add-on: holds the generated C# source, the in-memory compiled
	/// assembly, its compile errors and one cached instance.
	/// </summary>
	public class Module : DependencyObject, IDisposable
	{
		#region Private/protected
		/// <summary>
		/// Empty until GenerateCode runs; Compile refuses to run while this is null or empty.
		/// </summary>
		protected string _fullCode = "";
		protected Assembly _assembly;
		protected object _localInstance;
		protected ObservableCollection<ModuleCompileError> _errors = new ObservableCollection<ModuleCompileError>();
		private bool _disposing = false;
		protected string _name = "";
		protected ModuleType _moduleType = ModuleType.Invalid;
		
		/// <summary>
		/// Opens the generated source: the module name becomes the class name, and the module type
		/// picks the base class it derives from.
		/// </summary>
		protected string Header()
		{
			string namespaceName = @"Metaphysis.Customization";
			
			// v3.03: Let modules have a dot in their system name, so a custom variation can call another one (or itself)
			string moduleName   = _name + " : ";
			
			switch (_moduleType)
			{
				case ModuleType.AddIn:
					moduleName += "AddIn";
					break;
				
				case ModuleType.Variation:
					moduleName += "VariationBase";
					break;
				
				case ModuleType.SamplerKernel:
					moduleName += "SamplerKernelBase";
					break;
				
				case ModuleType.ProceduralPalette:
					moduleName += "ColorMapGenerator";
					break;
					
				default:
					moduleName += "IGeneric";
					break;
			}

            // The class is always placed in Metaphysis.Customization, which CreateInstance relies
            // on when it builds the full type name.
            return "using Metaphysis.Core.Data;\r\n" +
					"using Metaphysis.Core.Data.Customization;\r\n" +
					"using Metaphysis.Core.Data.SamplerKernels;\r\n\r\n" +
					"namespace " + namespaceName + " {\r\n" +
					"    public class " + moduleName + " {\r\n";
		}
		
		/// <summary>
		/// Closes the class and namespace braces opened by Header.
		/// </summary>
		protected string Footer()
		{
			return "\r\n    }\r\n}";
		}
		
		public static readonly DependencyProperty NameProperty = 
			DependencyProperty.Register("Name", typeof(string), typeof(Module),
			new UIPropertyMetadata("unnamed", new PropertyChangedCallback(OnNameChanged)));

		/// <summary>
		/// Keeps _name in step with the Name dependency property, so generated code and FullName
		/// use the current name.
		/// </summary>
		private static void OnNameChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			(sender as Module)._name = e.NewValue as string;
		}
		
		#endregion
		
		#region Initialization
		internal Module()
		{
            // Gives an unnamed module a generated name of "H" followed by 16 hex digits, so the
            // class name starts with a letter.
            Name = "H" + (DateTime.Now.Ticks + new Random((int)DateTime.Now.Ticks).Next()).ToString("X16");
		}

        internal Module(string name)
        {
            Name = name;
        }
		
		#endregion
		
		#region Code generation/compilation
			
		/// <summary>
		/// The base version emits an empty class; subclasses override this to insert their bodies
		/// between Header and Footer.
		/// </summary>
		public virtual void GenerateCode()
		{
			_fullCode = Header() + Footer();
		}
		
		/// <summary>
		/// Compiles _fullCode in memory and returns false if any error is not a warning; warnings
		/// alone still keep the assembly.
		/// </summary>
		public bool Compile()
		{
			if (string.IsNullOrEmpty(_fullCode)) {
				throw new InvalidOperationException("Code must be generated first");
			}
			
			// Clear errors
			_errors.Clear();
			
			// Release the previously created object, if any
			_assembly = null;
			_localInstance = null;
			
			// Compile
			CSharpCodeProvider codeProvider = new CSharpCodeProvider();
			CompilerParameters compilerParams = new CompilerParameters();
    
			compilerParams.GenerateExecutable = false;
			compilerParams.GenerateInMemory = true;
			compilerParams.OutputAssembly = _name + ".bin"; // v3.03: Added extension, so it compiles even when there are dots in the name (since it now allows calling another module by name) -- Not really needed, since it's kept in memory
			
			// Generated code refers to types in this library and in the one defining
			// MetaphysisFlame, so both must be referenced.
			compilerParams.ReferencedAssemblies.Add(typeof(Module).Module.FullyQualifiedName);
            compilerParams.ReferencedAssemblies.Add(typeof(MetaphysisFlame).Module.FullyQualifiedName);
			
			bool criticalError = false;
			
			CompilerResults results = codeProvider.CompileAssemblyFromSource(compilerParams, _fullCode);
			
			if(results.Errors.Count > 0)
			{
				for (int i = 0; i < results.Errors.Count; i++)
				{
					// Each compiler message becomes Warning or Critical; Notice is never produced
					// here.
					_errors.Add(new ModuleCompileError(results.Errors[i].IsWarning ? ErrorLevel.Warning : ErrorLevel.Critical,
					                               "Line " + results.Errors[i].Line + " - " + results.Errors[i].ErrorText));
					                               
					                               
					if (!results.Errors[i].IsWarning)
						criticalError = true;
				}
			}
			
			
			if (criticalError)
				_assembly = null; // If there are critical errors, do not store the resulting assembly (and those are stored already in the _errors collection)
			else
				_assembly = results.CompiledAssembly;
			
			return !criticalError;
		}
		
		#endregion
			
		#region General properties
		public bool HasSuccessfullyCompiled { get { return _assembly != null; } }
		
		/// <summary>
		/// Creates the instance on first use and returns the same object until the next Compile, so
		/// Load and Unload register and unregister the same instance.
		/// </summary>
		public object GetInstance()
		{
			if (_localInstance == null)
				_localInstance = CreateInstance();
			
			return _localInstance;
		}
		
		/// <summary>
		/// Needs a successful Compile first, since _assembly is null otherwise.
		/// </summary>
		public object CreateInstance()
		{
			return _assembly.CreateInstance("Metaphysis.Customization." + _name);
		}
		
		/// <summary>
		/// Type prefix plus internal name, for example "Variation::julia"; ModuleManager keys
		/// loaded modules on this in lower case.
		/// </summary>
		public string FullName
		{
			get
			{
				string sFullName = "";

				switch (_moduleType)
				{
					case ModuleType.AddIn:
						sFullName += "AddIn::";
						break;
					
					case ModuleType.Variation:
						sFullName += "Variation::";
						break;
					
					case ModuleType.SamplerKernel:
                        sFullName += "Histogram::";
						break;
					
					case ModuleType.ProceduralPalette:
                        sFullName += "Palette::";
						break;
						
					default:
						sFullName += "Unknown::";
						break;
				}
				
				return sFullName + InternalName;
			}
		}
		
		public string Name
		{
			get { return (string)GetValue(NameProperty); }
			set { SetValue(NameProperty, value); }
		}
		
		/// Internal name, used on generated code only
		public string InternalName { get { return _name; } }
		
		public ModuleType Type { get { return _moduleType; } }
		
		public ObservableCollection<ModuleCompileError> CompileErrors { get { return _errors; } }
		
		public Assembly GeneratedAssembly { get { return _assembly; } }
		
		public string CSharpCode { get { return _fullCode; } }
		
		#endregion
		
		#region IDisposable Members
		
		/// <summary>
		/// The finalizer calls Dispose, which only clears the assembly reference; the assembly
		/// stays loaded.
		/// </summary>
		~Module()
		{
			this.Dispose();
		}
		
		public void Dispose()
		{
			// A second call does nothing.
			if (_disposing)
				return;
			
			if (_assembly != null) {
				_assembly = null;
			}
			
			_disposing = true;
		}
		#endregion
	}
}
