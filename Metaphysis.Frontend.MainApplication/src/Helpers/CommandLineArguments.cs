/***************************************************************************
* File description:                                                        *
* -----------------                                                        *
*   Command line argument parser for flame form files with little          *
*   customized behavior.                                                   *
*                                                                          *
***************************************************************************/

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;

namespace Metaphysis.Frontend.MainApplication.Helpers
{
    /// <summary>
    /// chaos command-line argument data
    /// </summary>
    public class CommandLineArguments : DependencyObject
    {
        #region Private fields
        /// <summary>
        /// Raw argument list, kept as passed in. Parse treats null and empty lists as "no
        /// arguments".
        /// </summary>
        private List<String> _rawArgs = null;
        #endregion

        /// <summary>
        /// instantiates command-line argument parser
        /// </summary>
        /// <param name="args">command-line arguments</param>
        public CommandLineArguments(List<String> args)
        {
            // Parsing runs in the constructor, so FileName and RenderOnly are already final once
            // construction returns.
            _rawArgs = args;
            Parse();
        }

        /// <summary>
        /// parses command-line arguments and sets internal DPs
        /// </summary>
        private void Parse()
        {
            // With no arguments both properties keep their defaults: FileName null and RenderOnly
            // false.
            if (_rawArgs == null)
                return;
            if (_rawArgs.Count == 0)
                return;

            String event_name = null;
            String event_file = null;

            // Only the first argument selects the mode, compared in lower case, so "-OPEN" works
            // like "-open". The second argument, if any, is the file.
            switch (_rawArgs[0].ToLower())
            {
                // Leaves event_name null, so nothing is set and the application starts without a
                // file.
                case "-new":
                    break;
                // "-open" without a following path sets no file.
                case "-open":
                    event_name = "open";
                    if (_rawArgs.Count < 2)
                        break;
                    event_file = _rawArgs[1];
                    break;
                // Resets the default settings at once and sets no file.
                case "-safesettings":
                    event_name = null;
                    event_file = null;
                    Global.ReInitDefaultSettings();
                    break;
                // Like "-open", but a found file also turns on RenderOnly.
                case "-render":
                    event_name = "render";
                    if (_rawArgs.Count < 2)
                        break;
                    event_file = _rawArgs[1];
                    break;
                // Any other first argument is taken as a file path to open. For example,
                // "flame.xml" alone behaves like "-open flame.xml".
                default:
                    event_name = "open";
                    if(_rawArgs.Count >= 1)
                        event_file = _rawArgs[0];
                    break;
            }

            // Reached by "-new", "-safesettings" and an empty first argument that matches nothing
            // else.
            if (event_name == null)
                return;

            if (event_name == "open")
            {
                if (!String.IsNullOrEmpty(event_file))
                {
                    // A path that does not exist is ignored, leaving FileName null rather than
                    // failing.
                    if (File.Exists(event_file))
                        FileName = event_file;
                }
            }
            else if (event_name == "render")
            {
                // RenderOnly is set only together with an existing file, so a missing file never
                // requests rendering.
                if (!String.IsNullOrEmpty(event_file))
                    if (File.Exists(event_file))
                    {
                        FileName = event_file;
                        RenderOnly = true;
                    }
            }
        }
        #region DependencyProperty forwarders

        /// <summary>
        /// DP feedback for FileName
        /// </summary>
        public String FileName
        {
            get { return (String)GetValue(FileNameProperty); }
            set { SetValue(FileNameProperty, value); }
        }

        /// <summary>
        /// DP feedback for RenderOnly
        /// </summary>
        public Boolean RenderOnly
        {
            get { return (Boolean)GetValue(RenderOnlyProperty); }
            set { SetValue(RenderOnlyProperty, value); }
        }
        #endregion

        #region Dependency properties

        /// <summary>
        /// command-line argument for file name that should be opened
        /// </summary>
        public static readonly DependencyProperty FileNameProperty =
            DependencyProperty.Register("FileName", typeof(String), typeof(CommandLineArguments),
            new UIPropertyMetadata(null));

        /// <summary>
        /// command-line argument that determines if to render the file that is passed in or not
        /// </summary>
        public static readonly DependencyProperty RenderOnlyProperty =
            DependencyProperty.Register("RenderOnly", typeof(Boolean), typeof(CommandLineArguments),
            new UIPropertyMetadata(false));
        #endregion
    }
}
