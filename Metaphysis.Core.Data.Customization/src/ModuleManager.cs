using System;
using System.Collections.Generic;
using Metaphysis.Core.Data.SamplerKernels;

namespace Metaphysis.Core.Data.Customization
{
	/// This class manages the list of registered custom variation plugins and histogram curve modules
	public static class ModuleManager
	{
		/// <summary>
		/// Keyed by lower-cased FullName, so lookups ignore case and type prefix keeps names of
		/// different kinds apart.
		/// </summary>
		private static Dictionary<string, Module> _loadedModules = new Dictionary<string, Module>();
		
		public static bool IsLoaded(Module module)
        {
			return _loadedModules.ContainsValue(module);
		}
		
		/// <summary>
		/// Expects a FullName such as "Variation::name"; the comparison ignores case.
		/// </summary>
		public static bool IsLoaded(string moduleName)
        {
			return _loadedModules.ContainsKey(moduleName.ToLower());
		}
		
		/// <summary>
		/// Records the module, then registers its instance with the renderer by type; loading the
		/// same FullName twice does nothing.
		/// </summary>
		public static void Load(Module module)
		{
			if (_loadedModules.ContainsKey(module.FullName.ToLower())) return; // Don't load twice
			
			// The entry is added before the type check, so a module that fails with an exception
			// below stays listed as loaded.
			_loadedModules.Add(module.FullName.ToLower(), module);
			
			switch (module.Type)
			{
				case ModuleType.Variation:
					// Throws if the compiled class does not derive from the expected base;
					// GetInstance also fails if compiling failed.
					VariationBase varObj = module.GetInstance() as VariationBase;
					if (varObj == null)
						throw new InvalidOperationException("The module \"" + module.Name + "\" cannot be loaded as a custom variation");
					VariationBase.RegisterVariation(varObj);
					break;
				
				case ModuleType.SamplerKernel:
					SamplerKernelBase histObj = module.GetInstance() as SamplerKernelBase;
					if (histObj == null)
						throw new InvalidOperationException("The module \"" + module.Name + "\" cannot be loaded as a custom histogram curve");
					SamplerKernelBase.RegisterSamplerKernel(histObj);
					break;
				
				case ModuleType.ProceduralPalette:
					ColorMapGenerator palObj = module.GetInstance() as ColorMapGenerator;
					if (palObj == null)
						throw new InvalidOperationException("The module \"" + module.Name + "\" cannot be loaded as a procedural palette");
					ColorMapGenerator.RegisterColorMapGenerator(palObj);
					break;
					
				case ModuleType.AddIn:
					break;
					
				default:
					throw new InvalidOperationException("Invalid module type");
			}
		}
		
		/// <summary>
		/// Removes the entry and unregisters the same cached instance that Load registered.
		/// </summary>
		public static void Unload(Module module)
		{
			if (!_loadedModules.ContainsKey(module.FullName.ToLower())) return; // Already unloaded
			
			_loadedModules.Remove(module.FullName.ToLower()); // Remove module from list of loaded modules
			
			switch (module.Type)
			{
				case ModuleType.Variation:
					VariationBase varObj = module.GetInstance() as VariationBase;
					if (varObj == null)
						throw new InvalidOperationException("The module \"" + module.Name + "\" is not a custom variation");
					VariationBase.UnregisterVariation(varObj);
					break;
				
				case ModuleType.SamplerKernel:
					SamplerKernelBase histObj = module.GetInstance() as SamplerKernelBase;
					if (histObj == null)
						throw new InvalidOperationException("The module \"" + module.Name + "\" is not a custom histogram curve");
					SamplerKernelBase.UnregisterSamplerKernel(histObj);
					break;
				
				case ModuleType.ProceduralPalette:
					ColorMapGenerator palObj = module.GetInstance() as ColorMapGenerator;
					if (palObj == null)
						throw new InvalidOperationException("The module \"" + module.Name + "\" is not a procedural palette");
					ColorMapGenerator.UnregisterColorMapGenerator(palObj);
					break;
					
				case ModuleType.AddIn:
					break;
					
				default:
					throw new InvalidOperationException("Invalid module type");
			}
		}
		
		/// <summary>
		/// Same as Unload(Module) but looked up by FullName, ignoring case.
		/// </summary>
		public static void Unload(string moduleName)
		{
			if (!_loadedModules.ContainsKey(moduleName.ToLower())) return; // Already unloaded
			
			Module module = _loadedModules[moduleName.ToLower()];
			
			_loadedModules.Remove(moduleName.ToLower()); // Remove module from list of loaded modules
			
			switch (module.Type)
			{
				case ModuleType.Variation:
					VariationBase varObj = module.GetInstance() as VariationBase;
					if (varObj == null)
						throw new InvalidOperationException("The module \"" + module.Name + "\" is not a custom variation");
					VariationBase.UnregisterVariation(varObj);
					break;
				
				case ModuleType.SamplerKernel:
					SamplerKernelBase histObj = module.GetInstance() as SamplerKernelBase;
					if (histObj == null)
						throw new InvalidOperationException("The module \"" + module.Name + "\" is not a custom histogram curve");
					SamplerKernelBase.UnregisterSamplerKernel(histObj);
					break;
				
				case ModuleType.ProceduralPalette:
					ColorMapGenerator palObj = module.GetInstance() as ColorMapGenerator;
					if (palObj == null)
						throw new InvalidOperationException("The module \"" + module.Name + "\" is not a procedural palette");
					ColorMapGenerator.UnregisterColorMapGenerator(palObj);
					break;
					
				case ModuleType.AddIn:
					break;
					
				default:
					throw new InvalidOperationException("Invalid module type");
			}
		}

		/// <summary>
		/// Loads a variation file, replaces any loaded one of the same name, compiles it and
		/// registers it; errStr holds "|"-separated messages on failure.
		/// </summary>
		public static bool InitVariation(string fileName, out string errStr)
        {
            CustomVariation newVar = new CustomVariation("");
			
			bool critical = false;
			
			// Read the variation module
			try
			{
				// An older-format or missing file returns true with nothing loaded.
				if (newVar.LoadFromFile(fileName))
				{
					// Name is known only after reading the header, so the previous copy is
					// unloaded here.
					if (ModuleManager.IsLoaded(newVar.FullName))
						ModuleManager.Unload(newVar.FullName);
	
					// Generate code
					newVar.GenerateCode();
					
					// Compile
					newVar.Compile();
					
					// Check for compile errors
					if (newVar.CompileErrors.Count > 0)
					{
						errStr = "";
						foreach (ModuleCompileError error in newVar.CompileErrors)
						{
							critical |= error.ErrorLevel == ErrorLevel.Critical;
							errStr += error.Message + "|"; // Use the vertical bar to separate, because \n cannot be used on MessageBoxes without "showing" them, apparently.
						}
						if (errStr.EndsWith("|"))
							errStr = errStr.Substring(0, errStr.Length - 1);
							
						if (critical) // Treat only critical errors as such.
							// However, note that it doesn't matter much either way if something not critical goes through -- as the user is able to see the warnings but
							// still use the custom variation!
							return false;
						else
						   errStr = "";  // Warning or Notice: These won't prevent loading it, though we may take note of these messages
					}
						
					// Register & use
					ModuleManager.Load(newVar);
				}
			}
			catch (Exception e)
			{
				errStr = e.Message;
				return false;
			}
			
			errStr = "";
			return true;
		}
		
		/// <summary>
		/// Recompiles and reloads an in-memory variation, unloading any previous copy first, even
		/// if the new compile then fails.
		/// </summary>
		public static bool InitVariation(CustomVariation variation, out string errStr)
		{
			bool critical = false;
			
			// Unload the variation if it's already loaded
			if (ModuleManager.IsLoaded(variation.FullName))
				ModuleManager.Unload(variation.FullName);

			try
			{
				// Generate the code
				variation.GenerateCode();
			
				// Compile
				variation.Compile();
			
				// Check for errors
				if (variation.CompileErrors.Count > 0)
				{
					errStr = "";
					foreach (ModuleCompileError error in variation.CompileErrors)
					{
						critical |= error.ErrorLevel == ErrorLevel.Critical;
						errStr += error.Message + "|"; // Use the vertical bar to separate, because \n cannot be used on MessageBoxes without "showing" them, apparently.
					}
					
					if (errStr.EndsWith("|"))
						errStr = errStr.Substring(0, errStr.Length - 1);
						
					if (critical) // Treat only critical errors as such.
						// However, note that it doesn't matter much either way if something not critical goes through -- as the user is able to see the warnings but
						// still use the custom variation!
						return false;
					else
					   errStr = "";  // Notice: These won't prevent loading it, though we may take note of these messages
				}				

				// Register & use
				ModuleManager.Load(variation);
			}
			catch (Exception e)
			{
				errStr = e.Message;
				return false;
			}
			errStr = "";
			return true;
		}
	}
}
