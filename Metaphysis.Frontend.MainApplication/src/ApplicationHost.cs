/*
 * Runs start-up for the whole program. The static constructor runs before any instance exists. It
 * sets up logging, hooks the crash handler through TrapExceptions and loads each variation file
 * from the add-in folder, warning the user about every file that fails. OnStartupApplication then
 * reads the command line and merges an Aero or Royale theme into the application resources. It
 * either renders one flame file in a dialog and exits, or opens MainWindow as Global.RootWindow.
 * OnUnhandledException relies on that window to save the open document, and the static flags let
 * TrapExceptions attach the handler at most once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Metaphysis.Core.Data;
using Metaphysis.Core.Data.Customization;
using Metaphysis.Frontend.MainApplication.Controls;
using Metaphysis.Frontend.MainApplication.Helpers;
using Metaphysis.Logging;

namespace Metaphysis.Frontend.MainApplication
{
    /// <summary>
    /// The application class: sets up logging and exception trapping, loads extensions and launches the GUI
    /// </summary>
    public partial class ApplicationHost : Application
    {
        static ApplicationHost()
        {
            // BEGIN CONFIGURABLE

            _enableExceptionTrap = true;
            // Must start false so that the first TrapExceptions call, made further down in this
            // constructor, attaches the handler.
            _hasExceptionsTrapped = false;
            _forceLegacyChrome = false;

            // END CONFIGURABLE

            string logRenderSettings = "UserMode";

            // Indicate whether any additional logging is enabled
            if (_enableExceptionTrap)
            {
                // With the values set above, the logged flags read "UserMode | TrapExceptions".
                // The string only feeds the log line below.
                logRenderSettings += " | TrapExceptions";
            }

            if (_forceLegacyChrome)
            {
                logRenderSettings += " | ForceLegacyChrome";
            }

            // Logging is configured before the first Log call, so every message below reaches the
            // file, the console and the GlobalLogStream collection. That collection is given the
            // dispatcher of the thread running this constructor.
            MetaphysisLog.SetVerbosity(Verbosity.Debug);
            MetaphysisLog.SetOutputTarget(MessageOutputTarget.File | MessageOutputTarget.Console | MessageOutputTarget.ObservableCollection);
            MetaphysisLog.SetCollection(Global.GlobalLogStream, System.Windows.Threading.Dispatcher.CurrentDispatcher);

            MetaphysisLog.Log(MessageImportance.Info, "Initializion of GUI has started with following flags: " + logRenderSettings);

            // Trapping here means failures while loading extensions below already reach
            // OnUnhandledException. The later call in OnStartupApplication then returns early.
            TrapExceptions();

            string extensionPath = Global.GetAddInPath();
            DirectoryInfo libraryPath = new DirectoryInfo(extensionPath);

            MetaphysisLog.Log(MessageImportance.Info, "Extension location set to \"" + extensionPath + "\"");
            MetaphysisLog.Log(MessageImportance.Info, "Beginning loading extensions");

            string errorMessage;
            bool didError;
            string extendedMessage;

            // GetFiles lists only the top level of the folder, so files in subfolders are never
            // loaded.
            foreach (FileInfo file in libraryPath.GetFiles())
            {
                // Reset for each file, so one file's failure or message never carries over into
                // the next file's report.
                errorMessage = "";
                didError = false;
                extendedMessage = "";

                // The extension is lowercased, so ".Variation" matches too. Add-in, histogram and
                // proc-palette files are recognised but nothing is loaded for them, and other
                // files are skipped.
                switch (file.Extension.ToLower())
                {
                    case ".addin":
                        break;
                    case ".histogram":
                        break;
                    case ".procpalette":
                        break;
                    case ".variation":
                        // A false result means the variation failed, with its details returned in
                        // extendedMessage.
                        if (!ModuleManager.InitVariation(file.FullName, out extendedMessage))
                        {
                            didError = true;
                            // The name is trimmed of its extension, so "spiral.variation" is
                            // reported as "spiral". Each "|" marks a line break that is converted
                            // below.
                            errorMessage += "Could not load variation \"" +
                                file.Name.Substring(0, file.Name.Length - file.Extension.Length) +
                                "\" due to the following error(s):" +
                                "|" + extendedMessage + "|";

                            MetaphysisLog.Log(
                                MessageImportance.Debug,
                                "Error loading \"" + file.Name.Substring(0, file.Name.Length - file.Extension.Length) + "\"" +
                                    ": " + extendedMessage + " - user will be notified due to UserMode flag");
                        }

                        break;
                    default:
                        break;
                }

                // Each failing file gets its own message box, shown during this constructor before
                // any window exists.
                if (didError)
                {
                    errorMessage += "|" +
                        "Review the full code using the correspoding option in the extension editor to see and correct the error(s).";
                    // "...error(s):|details|" plus "|Review..." becomes the header, the details,
                    // an empty line and the advice, each on its own line.
                    errorMessage = errorMessage.Replace("|", "\n");
                    Global.ShowMessage(errorMessage, MessageBoxImage.Warning);
                }
            }

            MetaphysisLog.Log(MessageImportance.Info, "Finished loading extensions");
        }

        static bool _enableExceptionTrap;
        static bool _hasExceptionsTrapped; // Not for configuring
        static bool _forceLegacyChrome;

        /// <summary>
        /// Sets _hasExceptionsTrapped even when trapping is disabled, so a later call never
        /// attaches the handler either, and the handler is never added twice.
        /// </summary>
        private static void TrapExceptions()
        {
            if (_hasExceptionsTrapped)
            {
                return;
            }

            if (_enableExceptionTrap)
            {
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);
                MetaphysisLog.Log(MessageImportance.Info, "Exception trap has been set");
            }

            _hasExceptionsTrapped = true;
        }

        /// <summary>
        /// Called at application start-up with the command-line arguments in e.Args.
        /// </summary>
        private void OnStartupApplication(object sender, StartupEventArgs e)
        {
            // Redundant: trap exceptions after startup if production mode is set at runtime
            TrapExceptions();

            List<string> args = new List<string>();
            // A null Args still yields an empty list, so CommandLineArguments always gets a list.
            if (e.Args != null) { args.AddRange(e.Args); }
            Global.CommandLineArguments = new CommandLineArguments(args);

            // Used to determine whether the operating system is Windows Vista or above. Otherwise load the default theme.
            // http://msdn2.microsoft.com/en-us/library/aa480179.aspx

            // Get the major version of the OperatingSystem
            Uri uri;
            // Aero is chosen when the OS major version is 6 or above, or when the ForceAero
            // setting is on. _forceLegacyChrome overrides both: with major 5 and ForceAero true
            // Aero is used, but with _forceLegacyChrome true Royale is always used.
            if ((Environment.OSVersion.Version.Major >= 6 && _forceLegacyChrome == false) || (Global.Settings.ForceAero && _forceLegacyChrome == false))
            {
                MetaphysisLog.Log("Aero-capable operating system found and ForceLegacyChrome has not been set");
                MetaphysisLog.Log("Default resource dictionary is set to \"PresentationFramework.Aero;V3.0.0.0;31bf3856ad364e35;component\\themes/aero.normalcolor.xaml\"");

                uri = new Uri(
                    "PresentationFramework.Aero;V3.0.0.0;31bf3856ad364e35;component\\themes/aero.normalcolor.xaml",
                    UriKind.Relative);

                // Records the choice in Global, where other code can read it.
                Global.DetectedTheme = GlobalTheme.Aero;
            }
            // Load the default Themes dictionary
            else
            {
                MetaphysisLog.Log("The operation system can not display Aero or ForceLegacyChrome has been set");
                MetaphysisLog.Log("Default resource dictionary is set to \"PresentationFramework.Royale;V3.0.0.0;31bf3856ad364e35;component\\themes/royale.normalcolor.xaml\"");

                uri = new Uri(
                    "PresentationFramework.Royale;V3.0.0.0;31bf3856ad364e35;component\\themes/royale.normalcolor.xaml",
                    UriKind.Relative);

                Global.DetectedTheme = GlobalTheme.Royale;
            }
            
            // Merged into the application resources before any window is created, so the render
            // window and MainWindow both pick up the theme.
            ResourceDictionary appTheme = Application.LoadComponent(uri) as ResourceDictionary;
            Resources.MergedDictionaries.Add(appTheme);

            if (Global.CommandLineArguments.RenderOnly)
            {
                string fileName = Global.CommandLineArguments.FileName;
                MetaphysisLog.Log("RenderOnly flag has been specified: attempting to render \"" + fileName + "\"");

                FlameLibraryBase flameLibrary = FlameLibraryBase.CreateFlameClassFromFile(fileName);

                // Only the first flame in the file is rendered; a file that can't be read or holds
                // no flame is reported, and the process ends as after a render.
                if (flameLibrary == null || flameLibrary.Flames.Count == 0)
                {
                    Global.ShowMessage("Cannot render \"" + fileName + "\": the file holds no flame", MessageBoxImage.Hand);
                    // Exit ends the process here, so the lines below never run with an empty
                    // library.
                    Environment.Exit(0);
                }

                RenderWindow renderWindow = new RenderWindow();
                renderWindow.RenderingControl.AssignedItem = new RenderableItem(flameLibrary.Flames[0]);

                // ShowDialog blocks until the render window closes, then the process exits with
                // code 0. The return after Exit is not reached.
                renderWindow.ShowDialog();
                Environment.Exit(0);

                return;
            }

            MetaphysisLog.Log("Initialization completed - launching GUI");
            // RootWindow is assigned before Show, because OnUnhandledException saves through it.
            Global.RootWindow = new MainWindow();
            Global.RootWindow.Show();
        }

        /// <summary>
        /// Handles unhandled exceptions in the application. Writes debug information to the error info file and saves the open flame to the backup file
        /// </summary>
        static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MetaphysisLog.Log(MessageImportance.Fatal, "Unhandled exception occured. Beginning emergency shutdown - exception message: " + (e.ExceptionObject as Exception).Message);
            Global.ShowMessageFromException(e.ExceptionObject as Exception);

            // WriteAllText replaces any error info file that is already there.
            File.WriteAllText(Global.GetErrorInfoPath(), Global.GetDebugInfoString(e.ExceptionObject as Exception));

            // Saving the backup needs the main window; a crash before RootWindow is assigned fails
            // at this step. It runs on the window's dispatcher, as the crash may come from a
            // worker thread.
            Global.RootWindow.Dispatcher.Invoke(new Action(() => Global.RootWindow.FlameBrowser.SaveOpenDocument(Global.GetBackupPath(), typeof(MetaphysisFlameLibrary))));

            MetaphysisLog.Log(MessageImportance.Info, "Emergency shutdown completed. The current flame has been saved to \"" + Global.GetBackupPath() + "\"");

            // When the runtime reports the exception as terminating, the process exits with code
            // -1. Otherwise the handler returns and the application keeps running.
            if (e.IsTerminating)
            {
                System.Environment.Exit(-1);
            }
        }
    }
}
