/*
 * Declares a parameterless, void-returning delegate type for passing actions around.
 */
namespace Metaphysis.Core {
    public delegate void ActionDelegate();
}
