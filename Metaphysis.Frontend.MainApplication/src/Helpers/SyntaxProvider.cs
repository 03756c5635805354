/***************************************************************************
* File description:                                                        *
* -----------------                                                        *
*   SyntaxProvider for Fractal Metaphysis XML Flames - includes lists      *
*   of syntax items and type defs and has helper methods - some extern     *
*                                                                          *
***************************************************************************/
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace Metaphysis.Frontend.MainApplication.Helpers
{
    /// <summary>
    /// syntax provider for Fractal Metaphysis Flames
    /// </summary>
    internal static class SyntaxProvider
    {
        #region Static fields
        private static List<String> _keyWords = new List<String>();
        private static List<String> _typeNames = new List<String>();
        private static List<Char> _specialCharacters = new List<Char>();
        #endregion

        #region Static method ctor
        /// <summary>
        /// inits static stuff
        /// </summary>
        static SyntaxProvider()
        {
            String syntaxHighlights = Properties.Resources.syntax_highlights.Replace("\r", "");
            String[] syntaxs = syntaxHighlights.Split('\n');

            String typeHighlights = Properties.Resources.type_highlights.Replace("\r", "");
            String[] typenames = typeHighlights.Split('\n');

            SyntaxProvider._keyWords = new List<String>(syntaxs);
            SyntaxProvider._typeNames = new List<String>(typenames);

            // Characters treated as token boundaries by the highlighter.
            Char[] chars = {'.', ')', '(', '[', ']', '>', '<', ':', ';', '\n', '\t'};
            SyntaxProvider._specialCharacters = new List<Char>(chars);
        }
        #endregion

        #region Public static properties
        /// <summary>
        /// property getter for special char
        /// </summary>
        public static List<Char> GetSpecialCharacters
        {
            get { return SyntaxProvider._specialCharacters; }
        }
        #endregion

        #region Single-line comment stuff
        /// <summary>
        /// property for single-line comments
        /// </summary>
        public static readonly String SingleLineComment = "//";
        #endregion

        #region Multi-line comment stuff
        /// <summary>
        /// property for multi-line comments - starting
        /// </summary>
        public static readonly String MultiLineCommentStart = "/*";

        /// <summary>
        /// property for multi-line comments - ending
        /// </summary>
        public static readonly String MultiLineCommentEnd = "*/";
        #endregion

        #region Type and Tag providers
        /// <summary>
        /// tells if a given string is a known key word
        /// </summary>
        /// <param name="tag">tag name</param>
        /// <returns>true if given tag is a known keyword, otherweise false</returns>
        public static Boolean IsKnownKeyWord(String tag)
        {
            if (tag == "")
                return false;

            // This is a linear scan, run on every call.
            return SyntaxProvider._keyWords.Exists(s => s.Equals(tag));
        }

        /// <summary>
        /// tells if a given string is a known type name
        /// </summary>
        /// <param name="tag">type name</param>
        /// <returns>true if given type name is known, otherwise false</returns>
        public static Boolean IsKnownTypeName(String tag)
        {
            if (tag == "")
                return false;

            return SyntaxProvider._typeNames.Exists(s => s.Equals(tag));
        }

        #endregion
    }
}
