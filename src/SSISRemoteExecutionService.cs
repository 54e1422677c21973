/*
 * Windows service host that creates a RemoteExecutionListener in OnStart and stops it in OnStop,
 * plus static helpers used by the installer and the execution classes. Run with /install, Main
 * shows the licence form, probes the registry for installed SSIS versions, lets the user pick one,
 * stores it in the executable's configuration file and then registers the service through a
 * TransactedInstaller. ResolveDTSAssembly later reads that stored version to redirect loads of
 * Microsoft.SqlServer.* assemblies to the chosen release. CreateExecution picks local or remote
 * execution from a configuration string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Salamander.Synchronization.SSISExecution
{
    public class SSISRemoteExecutionService : ServiceBase
    {
        /// <summary>
        /// appSettings key under which the chosen SSIS version number, such as 130, is stored.
        /// </summary>
        internal const string SSISVersionSetting = "InstallForSSISVersion";

        // SSIS version numbers and the SQL Server releases they ship with
        private static readonly SortedList<int, int> SSISReleaseYears = new SortedList<int, int>
        {
            { 100, 2008 }, { 110, 2012 }, { 120, 2014 }, { 130, 2016 }, { 140, 2017 }, { 150, 2019 }, { 160, 2022 }
        };

        private RemoteExecutionListener listener;

        public SSISRemoteExecutionService()
        {
            this.ServiceName = RemoteExecutionListener.ShortName;
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Only an exact first argument of /install runs the interactive install; any other
            // arguments start the service under the service control manager.
            if (args.Length > 0 && args[0] == "/install")
                Install();
            else
                ServiceBase.Run(new SSISRemoteExecutionService());
        }

        protected override void OnStart(string[] args)
        {
            this.listener = new RemoteExecutionListener();
            this.listener.Start();
        }

        protected override void OnStop()
        {
            this.listener.Stop();
            this.listener = null;
        }

        public static ISSISExecution CreateExecution(string configuration)
        {
            // Null or empty means run on this machine; any other string is taken as the remote
            // address.
            if (String.IsNullOrEmpty(configuration))
                return new LocalExecution();
            return new RemoteExecution(configuration);
        }

        private static void Install()
        {
            // Each step returns quietly when cancelled, so nothing is stored or registered unless
            // the licence and the options are both confirmed.
            using (EULAForm eula = new EULAForm(RemoteExecutionListener.LongName))
            {
                if (eula.ShowDialog() != DialogResult.OK)
                    return;
            }

            List<int> versions = GetInstalledSSISVersions();
            if (versions.Count == 0)
            {
                MessageBox.Show("No version of SQL Server Integration Services is installed on this machine.", RemoteExecutionListener.LongName);
                return;
            }

            using (InstallerOptionsForm options = new InstallerOptionsForm(RemoteExecutionListener.LongName, versions))
            {
                if (options.ShowDialog() != DialogResult.OK)
                    return;
                StoreSSISVersion(options.InstallForSSISVersion);
            }

            using (TransactedInstaller installer = new TransactedInstaller())
            {
                installer.Installers.Add(new ProjectInstaller());
                installer.Context = new InstallContext(null, new string[] { "/assemblypath=" + Assembly.GetExecutingAssembly().Location });
                installer.Install(new Hashtable());
            }
        }

        internal static void StoreSSISVersion(int version)
        {
            Configuration config = OpenConfiguration();
            // Removing first makes the stored value replace any earlier choice rather than add to
            // it.
            config.AppSettings.Settings.Remove(SSISVersionSetting);
            config.AppSettings.Settings.Add(SSISVersionSetting, version.ToString(System.Globalization.CultureInfo.InvariantCulture));
            config.Save(ConfigurationSaveMode.Modified);
        }

        // Read from the file each time: under Mono, ConfigurationManager.AppSettings keeps what it read first
        internal static int GetInstalledForSSISVersion()
        {
            // A missing setting or a value that doesn't parse leaves version at 0, the TryParse
            // default, which GetInstallSummary and ResolveDTSAssembly both treat as no version
            // chosen.
            KeyValueConfigurationElement setting = OpenConfiguration().AppSettings.Settings[SSISVersionSetting];
            int version;
            Int32.TryParse(setting == null ? null : setting.Value, out version);
            return version;
        }

        private static Configuration OpenConfiguration()
        {
            // Maps the application domain's own configuration file by path, so StoreSSISVersion
            // writes and GetInstalledForSSISVersion reads the same file the service runs with.
            ExeConfigurationFileMap map = new ExeConfigurationFileMap() { ExeConfigFilename = GetConfigFileNameAndPath() };
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }

        internal static List<int> GetInstalledSSISVersions()
        {
            List<int> installed = new List<int>();
            foreach (int version in SSISReleaseYears.Keys)
            {
                // A version counts as installed when its DTS\Setup key exists under HKLM, for
                // example 130 probes ...\Microsoft SQL Server\130\DTS\Setup; keys are visited in
                // ascending order, so the list is ascending.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(String.Format(@"SOFTWARE\Microsoft\Microsoft SQL Server\{0}\DTS\Setup", version)))
                {
                    if (key != null)
                        installed.Add(version);
                }
            }
            return installed;
        }

        public static int SSISVersionNameFromNumber(int version)
        {
            return SSISReleaseYears[version];
        }

        public static bool IsSSISInstalled()
        {
            return GetInstalledSSISVersions().Count > 0;
        }

        public static string GetConfigFileNameAndPath()
        {
            return AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
        }

        public static string GetInstallSummary()
        {
            int version = GetInstalledForSSISVersion();
            // An unset version (0) or one not in the table prints "of no chosen release"; 150
            // prints "installed for SSIS 2019."
            return String.Format("Executes SQL Server Integration Services packages for callers on other machines over .NET Remoting (TCP); installed for SSIS {0}.",
                SSISReleaseYears.ContainsKey(version) ? SSISReleaseYears[version].ToString() : "of no chosen release");
        }

        // Called once per application domain, by LocalExecution's static constructor
        public static void AttachDTSAssemblyResolve()
        {
            // AssemblyResolve fires only after normal binding fails, so the handler must be
            // attached before any Microsoft.SqlServer.* type is first needed.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveDTSAssembly;
        }

        // Loads a Microsoft.SqlServer.* assembly at the version of the SSIS release the service was installed for
        private static Assembly ResolveDTSAssembly(object sender, ResolveEventArgs args)
        {
            AssemblyName name = new AssemblyName(args.Name);
            if (!name.Name.StartsWith("Microsoft.SqlServer."))
                return null;
            Version installedFor = new Version(GetInstalledForSSISVersion() / 10, 0, 0, 0);
            if (installedFor.Major == 0 || installedFor.Equals(name.Version))
                return null;
            name.Version = installedFor;
            // If this load fails too, the event fires again with the version now equal to
            // installedFor, so the check above returns null and the handler doesn't recurse.
            return Assembly.Load(name);
        }
    }
}
