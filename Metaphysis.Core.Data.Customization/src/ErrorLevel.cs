/*
 * Ranks compile messages; Module.Compile maps compiler warnings to Warning and errors to Critical.
 */
namespace Metaphysis.Core.Data.Customization
{
    public enum ErrorLevel
    {
        Notice   = 0,
        Warning  = 1,
        Critical = 2
    }
}
