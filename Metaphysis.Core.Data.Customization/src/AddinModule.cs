/*
 * Builds a Module whose type is set to AddIn after the base constructor stores the name.
 */
using System.Windows;

namespace Metaphysis.Core.Data.Customization
{
    public class AddinModule : Module
    {
		public AddinModule(string name) : base(name)
		{
			_moduleType = ModuleType.AddIn;
		}
    }
}
