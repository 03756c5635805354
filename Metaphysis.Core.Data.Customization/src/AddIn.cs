/*
 * An empty public class with only a parameterless constructor.
 */
namespace Metaphysis.Core.Data.Customization
{
    public class AddIn
    {
        public AddIn()
        {
        }
    }
}
