/*
 * Exception that carries the CanError code alongside the usual message and inner exception.
 */
using System;

namespace de.fenletec.canlibcore
{
    public class CanException : Exception
    {
        public CanError Error { get; }
        public CanException(CanError error, string message = null, Exception innerException = null) : base(message, innerException)
        {
            this.Error = error;
        }
    }
}
