/*
 * Gives the tests a fresh temporary folder with package subfolders, points environment variables
 * at it, and writes package files and registry version keys there. A service subclass starts on
 * construction and stops on request. Test parallelization is off because all tests share these
 * process-wide variables and registry keys.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Salamander.Synchronization.SSISExecution.Tests
{
    // A temporary package store for the SSIS runtime stand-in, and a registry of the tests' own under Mono
    static class TestStore
    {
        public const string Url = "tcp://localhost:50017/" + RemoteExecutionListener.ShortName;
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "ssis-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs on first use of TestStore, so the folders and variables exist before any package is
        /// written.
        /// </summary>
        static TestStore()
        {
            Directory.CreateDirectory(Path.Combine(Root, "File System"));
            Directory.CreateDirectory(Path.Combine(Root, "msdb"));
            Environment.SetEnvironmentVariable("SSIS_STORE_ROOT", Root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        public static string WritePackage(string folder, string name, string body)
        {
            // The folder must already exist, such as "msdb". For example, ("msdb", "Load", "x")
            // writes Root/msdb/Load.dtsx containing "<Package>x</Package>".
            string path = Path.Combine(Root, folder, name + ".dtsx");
            File.WriteAllText(path, "<Package>" + body + "</Package>");
            return path;
        }

        public static void SetInstalledSSISVersions(params int[] versions)
        {
            // Passing false means a missing key raises no error. For example, (110, 120) leaves
            // only the 110 and 120 Setup keys.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Microsoft SQL Server", false);
            foreach (int version in versions)
                Registry.LocalMachine.CreateSubKey(String.Format(@"SOFTWARE\Microsoft\Microsoft SQL Server\{0}\DTS\Setup", version)).Close();
        }
    }

    // Starts and stops the service the way the Service Control Manager does: OnStart and OnStop
    class RunningService : SSISRemoteExecutionService
    {
        public RunningService()
        {
            // Constructing the object starts the service.
            this.OnStart(new string[0]);
        }

        public void StopAsService()
        {
            this.OnStop();
        }
    }
}
