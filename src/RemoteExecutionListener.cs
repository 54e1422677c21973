/*
 * Publishes this LocalExecution subclass on a TCP remoting channel so RemoteExecution clients on
 * other machines can call it, and later withdraws it. Start must run before any remote call can
 * succeed. Stop undoes Start in order: it disconnects the published object, stops the channel
 * listening and unregisters it. The channel and the marshalled reference are the state the two
 * methods share, and ProjectInstaller reuses the name constants to register the service.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Tcp;
using System.Collections;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization.Formatters;
using System.Configuration;
using System.IO;
using Microsoft.SqlServer.Dts.Runtime;

namespace Salamander.Synchronization.SSISExecution
{
    public class RemoteExecutionListener : LocalExecution, ISSISExecution
    {
        public const string ShortName = "BribeNo17";
        public const string LongName = "VelnoRio SSIS Execution Service 17";

        /// <summary>
        /// Default listening port, replaced by a "port" app setting when the config file exists.
        /// </summary>
        public const int PortNumber = 50017;

        private TcpChannel channel;
        private ObjRef remotingProxy;

        protected internal RemoteExecutionListener()
        {
        }

        /// <summary>
        /// Returning null gives an infinite lease, so the published object is not collected while
        /// the service idles between calls.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public virtual void Start()
        {
            try
            {
                IDictionary props = new Hashtable();
                props["name"] = ShortName;
                props["port"] = PortNumber;

                String configFile = SSISRemoteExecutionService.GetConfigFileNameAndPath();
                FileInfo configFileInfo = new FileInfo(configFile);
                if (configFileInfo.Exists)
                {
                    try
                    {
                        AppSettingsReader setting = new AppSettingsReader();
                        // A missing or unreadable setting is traced and the default port is kept.
                        Int32 port = (Int32)setting.GetValue("port", typeof(Int32));
                        props["port"] = port;
                    }
                    catch (Exception exp)
                    {
                        System.Diagnostics.Trace.WriteLine(exp, this.GetType().ToString());
                    }
                }
                else
                {
                    configFile = null;
                }

                RemotingConfiguration.ApplicationName = ShortName;
                try
                {
                    // Off sends full exception details to remote callers; if the mode cannot be
                    // set, Start traces the error and carries on.
                    RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
                }
                catch (Exception exp)
                {
                    System.Diagnostics.Trace.WriteLine(exp, this.GetType().ToString());
                }
                RemotingConfiguration.Configure(configFile, false);

                //register a channel to listen on
                channel = new TcpChannel(
                                                      props,
                                                      new BinaryClientFormatterSinkProvider(),
                                                      new BinaryServerFormatterSinkProvider() { TypeFilterLevel = TypeFilterLevel.Low });
                // The channel uses binary formatters, with the server side's type filter at Low
                // for deserialised types.
                ChannelServices.RegisterChannel(channel, false);	//tells the system where to find objects
                // Publishes this instance under ShortName as ISSISExecution; the returned ObjRef
                // is what Stop checks to see whether there is anything to disconnect.
                this.remotingProxy = RemotingServices.Marshal(this, ShortName, typeof(ISSISExecution));

                // Traces the first URL at which the published object can be reached.
                System.Diagnostics.Trace.WriteLine(ChannelServices.GetUrlsForObject(this)[0], this.GetType().ToString());
            }
            catch (Exception exp)
            {
                System.Diagnostics.Trace.WriteLine(exp, this.GetType().ToString());
                // Start failures are traced and rethrown, so the caller sees why the service
                // cannot listen.
                throw;
            }
        }

        public virtual void Stop()
        {
            try
            {
                // Disconnects only if Start got as far as marshalling.
                if (this.remotingProxy != null)
                    RemotingServices.Disconnect(this);
            }
            catch (Exception exp)
            {
                System.Diagnostics.Trace.WriteLine(exp, this.GetType().ToString());
                throw;
            }
            finally
            {
                // The nested finally blocks run every later cleanup step even when an earlier one
                // throws. Each failure is traced and rethrown, and a later exception replaces an
                // earlier one.
                this.remotingProxy = null;

                if (this.channel != null)
                {
                    try
                    {
                        this.channel.StopListening(this.channel.ChannelData);
                    }
                    catch (Exception exp)
                    {
                        System.Diagnostics.Trace.WriteLine(exp, this.GetType().ToString());
                        throw;
                    }
                    finally
                    {
                        try
                        {
                            ChannelServices.UnregisterChannel(this.channel);
                        }
                        catch (Exception exp)
                        {
                            System.Diagnostics.Trace.WriteLine(exp, this.GetType().ToString());
                            throw;
                        }
                        finally
                        {
                            // Both fields are cleared even when a step fails, so a second Stop
                            // skips both steps.
                            this.channel = null;
                        }
                    }
                }
            }
        }
    }
}
