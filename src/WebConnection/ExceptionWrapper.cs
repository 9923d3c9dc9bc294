using System;
using System.Runtime.InteropServices;

namespace Westwind.WebConnection
{
    /// <summary>
    /// Private class used to work around Exceptions conversion on Marshalling.
    /// </summary>
    [ComVisible(true)]
    public class ExceptionWrapper : Exception
    {
        /// <summary>
        /// The original StackTrace that's not captured by .NET or COM
        /// </summary>
        public override string StackTrace { get; }

        
        /// <summary>
        /// Allows passing in a Message, StackTrace and Source for an exception.
        /// Used to create an Exception wrapper when marshalling Exceptions.
        /// </summary>
        /// <param name="message">Exception.Message</param>
        /// <param name="stackTrace">Exception.StackTrace</param>
        /// <param name="source">Exception.Source</param>
        /// <param name="innerException">Exception.InnerException</param>
        public ExceptionWrapper(string message, string stackTrace, string source, Exception innerException = null) : 
            base(message, innerException)
        {            
            // The base Exception only takes message and inner exception, so Source is assigned
            // here so the caller's original source travels with the wrapper across the COM
            // boundary.
            Source = source;
            this.StackTrace = stackTrace;
        }
    }
}
