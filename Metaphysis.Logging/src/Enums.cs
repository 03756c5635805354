/*
 * Declares the logger's bit flags. Each importance level is a single bit, and its aliases share
 * that bit. Output targets combine with OR, and a verbosity is a mask tested against an importance
 * with AND.
 */
using System;

namespace Metaphysis.Logging
{
  public delegate void LogEventHandler(MessageSenderInfo sender, MessageRecord args);

  public enum MessageImportance
  {
    Notice = 0x0001,
    Warning = 0x0002,
    Error = 0x0004,
    Fatal = 0x0008,
    Info = Notice,
    Debug = Notice,
    Low = Notice,
    Regular = Notice,
    Verbose = Notice,
    Medium = Warning,
    High = Error,
    Critical = Fatal,
    AbortRenderProcess = Fatal,
  };

  public enum MessageOutputTarget
  {
    File = 0x0001,
    Console = 0x0002,
    Debugger = 0x0004,
    ObservableCollection = 0x0008,
    Event = 0x0010,
  };

  public enum Verbosity
  {
    Silent = 0x0008,
    /// <summary>
    /// 0x000E covers Warning, Error and Fatal but not Notice; Silent keeps only Fatal.
    /// </summary>
    Default = 0x000E,
    Verbose = 0x000F,
    Debug = Verbose
  };


}
