using System.Linq;
using System.Reflection;


namespace Metaphysis.Logging
{
  /// <summary>
  /// Wraps the reflected method a log record is attributed to and derives its display name,
  /// declaring type and assembly from it.
  /// </summary>
  public class MessageSenderInfo
  {
    private MethodBase _sourceMethod;


    internal MessageSenderInfo(MethodBase executingMethod)
    {
      _sourceMethod = executingMethod;
    }


    /// <summary>
    /// Gets the friendly caller name from whom the log entry originates. In the
    /// format Namespace.ClassName::MethodName
    /// </summary>
    public string FriendlyName
    {
      get
      {
        // DeclaringType is read without a null check, so a method with no declaring type would
        // throw here rather than yield a name.
        return _sourceMethod.DeclaringType.FullName + "::" + _sourceMethod.Name;
      }
    }


    /// <summary>
    /// Gets the CLR Method that sent this log record
    /// </summary>
    public MethodBase Method
    {
      get
      {
        return _sourceMethod;
      }
    }


    /// <summary>
    /// Retrieves the type of the CLR class which contains the method that sent this log record
    /// </summary>
    public System.Type ContainingType
    {
      get
      {
        return _sourceMethod.DeclaringType;
      }
    }


    /// <summary>
    /// Retrieves the assembly/module, that the method which sent this log record came from
    /// </summary>
    public System.Reflection.Assembly Assembly
    {
      get
      {
        return _sourceMethod.DeclaringType.Assembly;
      }
    }

  }
}
