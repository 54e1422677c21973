/*
 * Serializable value types for the outcome of a package run: a success flag plus runtime messages,
 * each with a severity, of which Error is the only one defined.
 */
using System;

namespace Salamander.Synchronization.SSISExecution
{
    [Serializable()]
    public struct SSISExecutionResult
    {
        public Boolean Success;
        /// <summary>
        /// A default-constructed result leaves this null, which is why readers such as the example
        /// program guard it with ??.
        /// </summary>
        public SSISRuntimeMessage[] Messages;

        public SSISExecutionResult(bool success, SSISRuntimeMessage[] messages)
        {
            this.Success = success;
            this.Messages = messages;
        }
    }

    [Serializable()]
    public struct SSISRuntimeMessage
    {
        public String Message;
        public SSISRuntimeMessageSeverity Severity;

        public SSISRuntimeMessage(string message, SSISRuntimeMessageSeverity severity)
        {
            this.Message = message;
            this.Severity = severity;
        }
    }

    public enum SSISRuntimeMessageSeverity
    {
        Error
    }
}
