/*
 * Carries a CanError code, an optional message and an optional exception to Error event handlers,
 * and renders all three as one line of text.
 */
using System;

namespace de.fenletec.canlibcore
{
    public class CanErrorEventArgs : EventArgs
    {
        public CanError Error { get; }
        public string Message { get; }
        public Exception Exception { get; }
        public CanErrorEventArgs(CanError error, string message = null, Exception exception = null)
        {
            this.Error = error;
            this.Message = message;
            this.Exception = exception;
        }

        private string FormattedException
        {
            get
            {
                if (this.Exception is null)
                {
                    return "";
                }
                // Added only when an exception exists, giving for example ",
                // System.TimeoutException: text"; otherwise ToString ends right after the message.
                return $", {Exception.GetType()}: {Exception.Message}";
            }
        }
        public override string ToString()
        {
            return $"CanError: {Error}, Message: {Message}{FormattedException}";
        }
    }
}
