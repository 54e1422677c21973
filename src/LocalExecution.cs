/*
 * Runs SSIS packages in the current process through the DTS runtime: it lists stored packages,
 * reads a package's variables, and executes a package after assigning caller-supplied values. Each
 * public operation loads through LoadPackage and turns any failure into an SSISExecutionException
 * via ConvertToSerializableException. Packages are disposed when the call ends, except on the
 * asynchronous path, where the worker thread owns them. Deriving from MarshalByRefObject lets
 * RemoteExecutionListener publish this same logic to remote callers.
 */
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Dts.Runtime;

namespace Salamander.Synchronization.SSISExecution
{
    public class LocalExecution : MarshalByRefObject, ISSISExecution
    {
        /// <summary>
        /// Runs before the class is first used, so the DTS assembly resolver is attached before any
        /// DTS runtime type has to load.
        /// </summary>
        static LocalExecution()
        {
            SSISRemoteExecutionService.AttachDTSAssemblyResolve();
        }

        protected internal LocalExecution()
        {
        }

        /// <summary>
        /// Always true in-process; RemoteExecution reads this through its proxy as a connection
        /// check.
        /// </summary>
        public virtual bool IsReady
        {
            get { return true; }
        }

        public virtual string[] GetPackages(PackageLocation location)
        {
            try
            {
                Application app = new Application();

                PackageInfos packages = null;
                // FileSystem and any other source type leave packages null, so the method returns
                // an empty array for them.
                switch (location.SourceType)
                {
                    case PackageSourceType.PackageStore:
                        // Lists the "File System" folder of the package store on the given server,
                        // the same folder LoadPackage prefixes when loading from the store.
                        packages = app.GetDtsServerPackageInfos("File System", location.SqlServerInstanceName);
                        break;

                    case PackageSourceType.SQLServer:
                        // An empty folder name lists the root of packages stored in SQL Server,
                        // matching the leading backslash LoadPackage adds.
                        packages = app.GetPackageInfos(string.Empty, location.SqlServerInstanceName, null, null);
                        break;
                }

                List<string> list = new List<string>();
                if (packages != null)
                {
                    PackageInfoEnumerator e = packages.GetEnumerator();
                    while (e.MoveNext())
                    {
                        list.Add(e.Current.Name);
                    }
                }
                return list.ToArray();
            }
            catch (Exception exp)
            {
                throw this.ConvertToSerializableException(exp);
            }
        }

        public virtual SSISExecutionResult Execute(PackageLocation location, bool async = false, params PackageVariable[] variables)
        {
            try
            {
                // Collects errors raised while loading and running; on the synchronous path its
                // messages go into the result.
                SSISErrorEventListener errorListener = new SSISErrorEventListener();
                Package pkg = this.LoadPackage(new Application(), location, errorListener);
                // A null package is reported like any other failure, through the conversion in the
                // outer catch.
                if (pkg == null)
                    throw new Exception("Failure to load SSIS package.");

                try
                {
                    SetVariables(pkg, variables);
                }
                catch
                {
                    // The variables could not be applied, so the package is released here; no
                    // later step would dispose it.
                    pkg.Dispose();
                    throw;
                }

                if (async)
                {
                    // The background thread takes ownership of the package and disposes it, and it
                    // does not keep the process alive. The returned result reports success with no
                    // messages, so errors on this path reach only the trace output.
                    new System.Threading.Thread(Execute) { IsBackground = true }.Start(pkg);
                    return new SSISExecutionResult(true, null);
                }

                try
                {
                    DTSExecResult result = pkg.Execute(null, null, errorListener, null, null);
                    // Only DTSExecResult.Success counts as success; Failure, Completion and
                    // Canceled all report false.
                    return new SSISExecutionResult(result == DTSExecResult.Success, errorListener.GetErrorArray());

                }
                finally
                {
                    pkg.Dispose();
                }
            }
            catch (Exception exp)
            {
                throw this.ConvertToSerializableException(exp);
            }
        }

        /// <summary>
        /// Thread entry for asynchronous runs: it disposes the package after executing it and only
        /// traces errors, since nothing waits on this thread.
        /// </summary>
        protected virtual void Execute(object value)
        {
            try
            {
                using (Package p = value as Package)
                    p.Execute();
            }
            catch (Exception exp)
            {
                System.Diagnostics.Trace.WriteLine(exp, this.GetType().ToString());
            }
        }

        public virtual PackageVariable[] GetPackageVariables(PackageLocation location, bool includeSystemVariables = false)
        {
            try
            {
                using (Package pkg = this.LoadPackage(new Application(), location))
                {
                    Variables vars = pkg.Variables;
                    if (vars != null && vars.Count > 0)
                    {
                        List<PackageVariable> list = new List<PackageVariable>();
                        VariableEnumerator e = vars.GetEnumerator();
                        while (e.MoveNext())
                        {
                            Variable var = e.Current;
                            // Skips variables in the System namespace unless
                            // includeSystemVariables is set.
                            if (includeSystemVariables || var.Namespace != "System")
                            {
                                // Variables whose type code is one of these seven are left out,
                                // even when their namespace passes the check above.
                                if (var.DataType != TypeCode.Byte &&
                                    var.DataType != TypeCode.Char &&
                                    var.DataType != TypeCode.DBNull &&
                                    var.DataType != TypeCode.Empty &&
                                    var.DataType != TypeCode.Object &&
                                    var.DataType != TypeCode.SByte &&
                                    var.DataType != TypeCode.UInt16)
                                {
                                    list.Add(new PackageVariable(var.QualifiedName, var.Value, var.DataType));
                                }
                            }
                        }
                        return list.ToArray();
                    }
                    else
                    {
                        // Returns an empty array rather than null when the package has no
                        // variables.
                        return new PackageVariable[0];
                    }
                }
            }
            catch (Exception exp)
            {
                throw this.ConvertToSerializableException(exp);
            }
        }

        /// <summary>
        /// Path means a file path for FileSystem, a path under the store's File System folder for
        /// PackageStore, and a path under the SQL Server root for SQLServer; the instance name is
        /// ignored for FileSystem.
        /// </summary>
        protected virtual Package LoadPackage(Application app, PackageLocation location, IDTSEvents eventListener = null)
        {
            switch (location.SourceType)
            {
                case PackageSourceType.FileSystem:
                    return app.LoadPackage(location.Path, eventListener);

                case PackageSourceType.PackageStore:
                    return app.LoadFromDtsServer("File System\\" + location.Path, location.SqlServerInstanceName, eventListener);

                case PackageSourceType.SQLServer:
                    return app.LoadFromSqlServer("\\" + location.Path, location.SqlServerInstanceName, null, null, eventListener);

                default:
                    throw new ArgumentOutOfRangeException("location.SourceType", String.Format("The given value of {0} is not expected and does not resolve to a valid package location.", location.SourceType));
            }
        }

        protected virtual void SetVariables(Package pkg, PackageVariable[] variables)
        {
            // A null or empty variables array does nothing, even for a package with no variables.
            if (variables != null && variables.Length > 0)
            {
                Variables vars = pkg.Variables;
                if (vars == null || vars.Count == 0)
                {
                    throw new ArgumentOutOfRangeException("variables", String.Format("Passed {0} variables but none exist in package. Please ensure BIA configuration matches the package.", variables.Length));
                }

                List<String> missingVariables = new List<String>();

                // Every name is checked before any error is raised, so one exception lists all
                // missing names, while matching variables are still assigned.
                for (Int32 i = 0; i < variables.Length; i++)
                {
                    if (vars.Contains(variables[i].QualifiedName))
                    {
                        Variable v = vars[variables[i].QualifiedName];
                        // A null value leaves the package's own value in place.
                        if (variables[i].Value != null)
                        {
                            try
                            {
                                // Converts to the package variable's type, not to
                                // PackageVariable.DataType; the string "5" for an Int32 variable
                                // becomes 5, while "abc" throws and is rewrapped below.
                                v.Value = Convert.ChangeType(variables[i].Value, v.DataType);
                            }
                            catch (Exception exp)
                            {
                                throw new InvalidCastException(
                                    String.Format("Unable to cast variable {0} from datatype {1} to datatype {2}. Value is {3}",
                                        variables[i].QualifiedName,
                                        (variables[i].Value == null ? typeof(void) : variables[i].Value.GetType()),
                                        v.DataType,
                                        (variables[i].Value == null ? "null" : variables[i].Value.ToString())
                                    ),
                                    exp
                                );
                            }
                        }
                    }
                    else
                    {
                        missingVariables.Add(variables[i].QualifiedName);
                    }
                }
                if (missingVariables.Count > 0)
                {
                    // One missing name gives "Passed variable X does not exist", and two give
                    // "Passed variables X, Y do not exist".
                    throw new ArgumentOutOfRangeException("variables", String.Format("Passed variable{0} {1} {2} not exist in the package. Please ensure BIA configuration matches the package.", missingVariables.Count > 1 ? "s" : "", String.Join(", ", missingVariables.ToArray()), (missingVariables.Count > 1) ? "do" : "does"));
                }
            }
        }

        /// <summary>
        /// Builds the SSISExecutionException that every public method throws, tracing the original
        /// exception first.
        /// </summary>
        protected virtual SSISExecutionException ConvertToSerializableException(Exception exp)
        {
            if (exp == null)
                return new SSISExecutionException("Unknown problem");

            System.Diagnostics.Trace.Write(exp, this.GetType().ToString());
            // Only HRESULT-style messages from a DtsGenericException get their error code checked.
            // Three codes get fixed messages, and any other code gets the original message plus a
            // pointer to the SSIS error reference. Every other exception is wrapped with a null
            // message.
            if (exp.Message.StartsWith("Exception from HRESULT"))
            {
                DtsGenericException dgexp = exp as DtsGenericException;
                if (dgexp != null)
                {
                    switch (dgexp.ErrorCode)
                    {
                        case -1073717077:
                            return new SSISExecutionException(exp, "Invalid server name. SSIS service does not support multi-instance, use just server name instead of \"server name\\instance\"");

                        case -1073676251:
                            return new SSISExecutionException(exp, "The package cannot execute because it contains tasks that failed to load.");

                        case -1073659831:
                            return new SSISExecutionException(exp, "Cannot find folder.");

                        default:
                            return new SSISExecutionException(exp, exp.Message + "\r\n More information can be found here: https://docs.microsoft.com/en-us/sql/integration-services/integration-services-error-and-message-reference?view=sql-server-ver15");

                    }
                }
            }
            return new SSISExecutionException(exp, null);
        }

        /// <summary>
        /// Returns true only when SSISRemoteExecutionService reports SSIS installed and a DTS
        /// Application can be created; a missing assembly becomes SSISExecutionException, and other
        /// exceptions propagate unwrapped.
        /// </summary>
        public bool IsSSISInstalled()
        {
            if (SSISRemoteExecutionService.IsSSISInstalled())
            {
                try
                {
                    // Attempt to access any type in the assembly, so that an exception is thrown if anything is wrong
                    Application app = new Application();
                }
                catch (System.IO.FileNotFoundException exp)
                {
                    throw new SSISExecutionException(exp, null);
                }

                return true;
            }
            return false;
        }
    }
}
