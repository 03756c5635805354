/*
 * Holds one compiler message with its level; a Critical level also gets an InvalidProgramException
 * carrying the same message, while Notice and Warning leave ExceptionObject null. The exception is
 * only created and stored, never thrown here.
 */
using System;
namespace Metaphysis.Core.Data.Customization
{
    public struct ModuleCompileError
    {
        private Exception _exceptionObject;
        private ErrorLevel _errorLevel;
        private string _message;

        public ModuleCompileError(ErrorLevel level, string message)
        {
            if (level == ErrorLevel.Critical) {
                _exceptionObject = new InvalidProgramException(message);
            }
            else {
                _exceptionObject = null;
            }
            _errorLevel = level;
            _message = message;
        }

        public string Message
        {
            get { return _message; }
        }

        public ErrorLevel ErrorLevel
        {
            get { return _errorLevel; }
        }

        public Exception ExceptionObject
        {
            get { return _exceptionObject; }
        }
    }
}
