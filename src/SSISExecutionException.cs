/*
 * Exception for SSIS execution failures, marked serializable and given the protected constructor
 * that deserialization calls.
 */
using System;
using System.Runtime.Serialization;

namespace Salamander.Synchronization.SSISExecution
{
    [Serializable()]
    public class SSISExecutionException : Exception
    {
        public SSISExecutionException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// A null message takes the inner exception's own message, so a wrapped failure keeps its
        /// original wording.
        /// </summary>
        public SSISExecutionException(Exception innerException, string message)
            : base(message ?? innerException.Message, innerException)
        {
        }

        protected SSISExecutionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
