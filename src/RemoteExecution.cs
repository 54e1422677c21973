/*
 * Client-side ISSISExecution that forwards each call to a remoted instance at the URL passed in as
 * configuration. The constructor connects immediately and throws if the remote side cannot be
 * reached or is not ready. After that, each call first checks IsReady, which tries to reconnect
 * once when the check throws. When the remote side reports itself not ready, the methods return an
 * empty package list, a failed execution result, or null variables.
 */
using System;
using System.Runtime.Remoting;

namespace Salamander.Synchronization.SSISExecution
{
    public class RemoteExecution : ISSISExecution
    {
        #region ISSISExecution
        private ISSISExecution remotedInterface = null;
        private string configuration = null;
        #endregion

        #region Constructors

        protected internal RemoteExecution(string configuration)
        {
            this.configuration = configuration;
            this.Connect();
        }
        #endregion

        #region Connection Management

        bool Connect()
        {
            // Activator.GetObject only builds a proxy; the IsReady call after it is the first real
            // round trip, so connection errors surface there.
            this.remotedInterface = (ISSISExecution)Activator.GetObject(typeof(ISSISExecution), this.configuration);
            if (!this.remotedInterface.IsReady)
                throw new InvalidOperationException("The remote machine is not ready for connections");
            return true;
        }
        #endregion

        public bool IsReady
        {
            get
            {
                try
                {
                    return this.remotedInterface.IsReady;
                }
                catch (Exception exp)
                {
                    System.Diagnostics.Trace.WriteLine(exp, this.GetType().ToString());
                    // Connect either returns true or throws, so a failed reconnect reaches the
                    // caller as an exception, not as false.
                    return this.Connect();
                }
            }
        }

        public virtual string[] GetPackages(PackageLocation location)
        {
            if (this.IsReady)
                return this.remotedInterface.GetPackages(location);
            else
                return new String[0];
        }

        public virtual SSISExecutionResult Execute(PackageLocation location, bool async = false, params PackageVariable[] variables)
        {
            if (this.IsReady)
                return this.remotedInterface.Execute(location, async, variables);
            else
                return new SSISExecutionResult(false, new SSISRuntimeMessage[] { new SSISRuntimeMessage("Unexpected failure to connect to execution service on remote machine.", SSISRuntimeMessageSeverity.Error) });
        }

        public virtual PackageVariable[] GetPackageVariables(PackageLocation location, bool includeSystemVariables = false)
        {
            if (this.IsReady)
                return this.remotedInterface.GetPackageVariables(location, includeSystemVariables);
            else
                return null;
        }

        /// <summary>
        /// Returns true without asking the remote machine.
        /// </summary>
        public bool IsSSISInstalled()
        {
            return true;
        }
    }
}
