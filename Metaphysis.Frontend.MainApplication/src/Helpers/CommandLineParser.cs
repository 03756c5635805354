/*
 * Declares two attributes allowed only on properties: one carries a switch name with a
 * description, the other an alternative alias name. Each keeps its constructor arguments in fields
 * read through get-only properties.
 */
using System;
using System.Windows;
using System.Windows.Resources;

namespace Metaphysis.Frontend.MainApplication.Helpers {
  // ------------------------------------------------------------------------------------------------
  // Public attributes

  [AttributeUsage(AttributeTargets.Property)]
  public class CommandLineSwitchAttribute : System.Attribute {
    private string m_name = "";
    private string m_description = "";

    public string Name {
      get { return m_name; }
    }

    public string Description {
      get { return m_description; }
    }

    public CommandLineSwitchAttribute(string name, string description) {
      m_name = name;
      m_description = description;
    }
  }

  [AttributeUsage(AttributeTargets.Property)]
  public class CommandLineAliasAttribute : System.Attribute {
    /// <summary>
    /// Protected, unlike the switch attribute's fields, so subclasses can set the alias directly.
    /// </summary>
    protected string m_Alias = "";

    public string Alias {
      get { return m_Alias; }
    }

    public CommandLineAliasAttribute(string alias) {
      m_Alias = alias;
    }
  }
}
