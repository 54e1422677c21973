/*
 * Collects each error the SSIS runtime reports through IDTSEvents.OnError as an Error-severity
 * message, keeping the description but not the error code, for GetErrorArray to return.
 */
using System.Collections.Generic;
using Microsoft.SqlServer.Dts.Runtime;

namespace Salamander.Synchronization.SSISExecution
{
    public class SSISErrorEventListener : IDTSEvents
    {
        private readonly List<SSISRuntimeMessage> errors = new List<SSISRuntimeMessage>();

        public void OnError(int errorCode, string description)
        {
            this.errors.Add(new SSISRuntimeMessage(description, SSISRuntimeMessageSeverity.Error));
        }

        public SSISRuntimeMessage[] GetErrorArray()
        {
            return this.errors.ToArray();
        }
    }
}
