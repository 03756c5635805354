using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;

namespace Metaphysis.Logging
{
  public static class MetaphysisLog
  {
    [DllImport("kernel32.dll",
               SetLastError=true,
               CallingConvention=CallingConvention.StdCall)]
    private static extern IntPtr GetStdHandle(int nStdHandle);

    private const Int32 STD_OUTPUT_HANDLE = -11;


    [DllImport("kernel32.dll",
               SetLastError=true,
               CallingConvention=CallingConvention.StdCall)]
    private static extern Int32 AllocConsole();

    [DllImport("kernel32.dll",
               SetLastError=true,
               CallingConvention=CallingConvention.StdCall)]
    private static extern Int32 FreeConsole();

    private const Int32 MY_CODE_PAGE = 437;


    private static Verbosity _verbosity = Verbosity.Default;
    private static MessageOutputTarget _target = MessageOutputTarget.Debugger;
    private static string _targetFileName = null;
    private static ObservableCollection<MessageRecord> _targetCollection = null;
    private static MethodBase _returnMethod = null;
    private static MethodBase _currentMethod = null;
    private static FileStream _logFile = null;
    private static LogEventHandler _eventHandler = null;
    private static Dispatcher _collectionDispatcher = null;

    /// <summary>
    /// Both method slots start out equal, so a MethodEnd with no matching MethodBegin is detected
    /// from the first call.
    /// </summary>
    static MetaphysisLog()
    {
      _returnMethod = 
      _currentMethod = MethodInfo.GetCurrentMethod();

      Initialize();
    }


    /// <summary>
    /// Deletes any earlier messages.log, so every initialization starts a fresh file.
    /// </summary>
    public static void Initialize()
    {

      if (File.Exists(Environment.CurrentDirectory + "\\messages.log"))
      {
        try { File.Delete(Environment.CurrentDirectory + "\\messages.log"); }
        catch (Exception) { } // a folder that can't be written keeps it
      }
        

      // The File flag must be set before SetFileName, which otherwise throws; SetOutputTarget
      // leaves it out when the file can't be opened.
      SetOutputTarget(MessageOutputTarget.File | 
                      MessageOutputTarget.Debugger);

      if ((_target & MessageOutputTarget.File) != 0)
        SetFileName(Environment.CurrentDirectory + "\\messages.log");
      Push(MessageImportance.Notice, "Initialized logging subsystem");
    }


    public static void Terminate()
    {
      Push(MessageImportance.Notice, "Terminated logging subsystem");

      _targetCollection = null;
      _targetFileName = null;
      _logFile = null;
      // The targets just dropped are taken out of the flags, so later records don't reach them.
      _target &= ~(MessageOutputTarget.File | MessageOutputTarget.ObservableCollection);
    }


    public static void SetFileName(string fileName)
    {
      if ((_target & MessageOutputTarget.File) == 0)
      {
        throw new InvalidOperationException("SetOutputTarget(MessageOutputTarget) must " +
                                            "be called with MessageOutputTarget.File in " +
                                            "the flags first");
      }


      MethodBegin(MethodInfo.GetCurrentMethod());
      // The stream is only opened briefly to check that the file is writable; Push reopens it for
      // each record.
      if (_logFile != null)
      {
        _logFile.Close();
      }


      try
      {
        _logFile = File.Open(fileName, FileMode.Append, FileAccess.Write, FileShare.Read);
      }
      catch (Exception ex)
      {
        // On failure this returns without MethodEnd, so later records stay attributed to
        // SetFileName.
        Push(MessageImportance.Error, "Cannot access \"" + fileName + 
                                      "\" - opening logfile failed! (" + ex.Message + ")");
        _logFile = null;

        return;
      }


      _logFile.Close();
      _targetFileName = fileName;
      MethodEnd();
    }


    public static void SetCollection(ObservableCollection<MessageRecord> messages,
                                     Dispatcher dispatcher)
    {
      if ((_target & MessageOutputTarget.ObservableCollection) == 0)
      {
        throw new InvalidOperationException("SetOutputTarget(MessageOutputTarget) must " +
                                            "be called with MessageOutputTarget." +
                                            "ObservableCollection in the flags first");
      }

      MethodBegin(MethodInfo.GetCurrentMethod());
      if (messages == null)
      {
        Push(MessageImportance.Error, "Attempted to link a NULL reference as an " +
                                      "observable collection");
        _targetCollection = null;
        return;
      }

      _collectionDispatcher = dispatcher;
      _targetCollection = messages;
      MethodEnd();
    }


    public static void SetEventHandler(LogEventHandler handler)
    {
      if ((_target & MessageOutputTarget.Event) == 0)
      {
        throw new InvalidOperationException("SetOutputTarget(MessageOutputTarget) must " +
                                            "be called with MessageOutputTarget." +
                                            "Event in the flags first");
      }

      MethodBegin(MethodInfo.GetCurrentMethod());
      if (handler == null)
      {
        Push(MessageImportance.Error, "Attempted to assign a NULL-callback");
        _eventHandler = null;

        return;
      }

      _eventHandler = handler;
      MethodEnd();
    }

    
    public static void SetOutputTarget(MessageOutputTarget outputTarget)
    {
      MethodBegin(MethodInfo.GetCurrentMethod());
      if ((outputTarget & MessageOutputTarget.File) != 0)
      {
        // Defaults to messages.log in the working directory when no file name has been set yet.
        if (_targetFileName == null)
        { _targetFileName = Environment.CurrentDirectory + "\\messages.log"; }


        if (_logFile != null)
        { _logFile.Close(); }


        try
        {
          _logFile = File.Open(_targetFileName, FileMode.Append, 
                               FileAccess.Write, FileShare.Read);
        }
        catch(Exception ex) 
        {
          Push(MessageImportance.Error, "Cannot access \"" + _targetFileName +
                                        "\" - opening logfile failed! (" + ex.Message + ")");
          _logFile = null;

          // The other targets still take effect; only the file is left out.
          outputTarget &= ~MessageOutputTarget.File;
        }

        if (_logFile != null) _logFile.Close();
      }
      else
      {
        if (_logFile != null)
        { _logFile.Close(); }

        _logFile = null;
      }

      if ((outputTarget & MessageOutputTarget.Console) != 0)
      {
        // Opens a console window for a GUI process so Console.WriteLine has somewhere to go.
        AllocConsole();
      }

      if ((outputTarget & MessageOutputTarget.ObservableCollection) != 0)
      {
        // Replaces any collection linked earlier; SetCollection must be called after this to
        // attach a UI-bound one.
        _targetCollection = new ObservableCollection<MessageRecord>();
      }
      else
      {
        _targetCollection = null;
      }


      // Assigned last, so while this method runs Push still uses the previous targets.
      _target = outputTarget;
      MethodEnd();
    }


    public static void SetVerbosity(Verbosity verbosity)
    {
      _verbosity = verbosity;
    }



    // the MethodBegin and MethodEnd functions track the method a record is attributed to
    // so we don't have to hardcode the stack frame index in the log record creation
    // function. this allows us to create an easy-to-use interface for the internal log record 
    // creation functions while still obtaining real call stack information on each logged 
    // event
    internal static void MethodBegin(MethodBase method)
    {
      _returnMethod = _currentMethod;
      _currentMethod = method;
    }


    internal static void MethodEnd()
    {
      // Only one level of return method is kept, so nested Begin and End pairs restore just one
      // step.
      if (_returnMethod == _currentMethod)
        throw new InvalidOperationException("MethodEnd() was called without a " +
                                            "previous MethodBegin(MethodBase) call");

      _currentMethod = _returnMethod;
    }


    // takes care of the record creation and does the ugly "dispatcher-invoke"-business
    // for the observable collection
    internal static void Push(string message)
    {
      Push(MessageImportance.Notice, message);
    }


    /// <summary>
    /// The record is created before the verbosity check and is discarded when the importance bit is
    /// not set in the verbosity mask.
    /// </summary>
    internal static void Push(MessageImportance importance, string message)
    {
      MessageRecord rec = MessageRecord.Create(_currentMethod, importance, message);

      if (((int)_verbosity & (int)importance) != 0)
      {
        if ((_target & MessageOutputTarget.Console) != 0)
        {
          // Console lines wrap at 80 columns, file lines at 320.
          Console.WriteLine(rec.ToString(80));
        }

        if ((_target & MessageOutputTarget.File) != 0)
        {
          string formatted = rec.ToString(320) + "\r\n";
          byte[] data = new byte[formatted.Length];

          for (int i = 0; i < formatted.Length; i++)
          {
            // Each char is cast to one byte, so characters above 255 lose their high bits in the
            // file.
            data[i] = (byte)formatted[i];
          }

          // The file is reopened for every record and closed again, so other processes can read it
          // between writes.
          _logFile = File.Open(_targetFileName, FileMode.Append, 
                               FileAccess.Write, FileShare.Read);

          _logFile.Write(data, 0, data.Length);
          _logFile.Close();
        }

        if ((_target & MessageOutputTarget.Debugger) != 0)
        {
          System.Diagnostics.Debugger.Log(0, null, rec.ToString(320) + "\r\n");
        }

        if ((_target & MessageOutputTarget.ObservableCollection) != 0)
        {
          // Without an explicit dispatcher the application's own dispatcher is used, and when
          // there is no WPF application the record is not added. The record is added
          // asynchronously, so a thread that logs under the lock never waits for the UI thread.
          if (_collectionDispatcher == null)
          {
            if (System.Windows.Application.Current != null)
            {
              System.Windows.Application.Current.Dispatcher.BeginInvoke((Action<MessageRecord>)
                ((record) =>
                {
                  _targetCollection.Add(record);
                }),
                rec);
            }
          }
          else
          {
            _collectionDispatcher.BeginInvoke((Action<MessageRecord>)
                ((record) =>
                {
                  _targetCollection.Add(record);
                }),
                rec);
          }
        }

        if ((_target & MessageOutputTarget.Event) != 0)
        {
          if (_eventHandler != null)
          {
            _eventHandler.Invoke(rec.Sender, rec);
          }
        }
      }
    }



    public static void Log(string message)
    {
      Log(MessageImportance.Notice, message);
    }


    public static void Log(MessageImportance importance, string message)
    {
      // Locking keeps MethodBegin, Push and MethodEnd together, since they share static caller
      // state.
      lock (typeof(MetaphysisLog))
      {
        System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace();

        // The record is attributed to the first method outside this class, past any of its
        // wrappers such as Log(string), LogIf, WarnIf or FailIf.
        MethodBase caller = null;
        foreach (System.Diagnostics.StackFrame frame in stackTrace.GetFrames())
          if ((caller = frame.GetMethod()).DeclaringType != typeof(MetaphysisLog)) break;
        MethodBegin(caller);
        Push(importance, message);
        MethodEnd();
      }
    }


    /// Logs a message only if the condition is true
    /// 
    public static void LogIf(bool condition, string message)
    {
      LogIf(condition, MessageImportance.Notice, message);
    }


    /// Logs a message only if the condition is true, and tags it with a
    /// given importance
    /// 
    public static void LogIf(bool condition, MessageImportance importance,
                             string message)
    {
      if (condition)
      {
        Log(importance, message);
      }
    }


    public static void WarnIf(bool condition, string message)
    {
      LogIf(condition, MessageImportance.Warning, message);
    }


    public static void FailIf(bool condition, string message)
    {
      LogIf(condition, MessageImportance.Error, message);
    }


    /// Logs a message as a fatal error and terminates the program if the condition is true
    /// 
    public static void TerminateIf(bool condition, string message)
    {
      // Logs first so the fatal message is written before the exception unwinds the stack.
      LogIf(condition, MessageImportance.Fatal, message);

      if (condition)
      {
        // The caller's message is carried as the inner exception.
        throw new OperationCanceledException
                    ("The program sanity monitor has thrown a fatal error",
                     new InvalidOperationException(message));
      }
    }

  }
}
