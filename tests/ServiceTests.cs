/*
 * Tests the service in process and the install forms without running the installer. The first test
 * starts and stops a RunningService and then checks that its port is free again. The second drives
 * the licence and options forms and stores the chosen version.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace Salamander.Synchronization.SSISExecution.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void RunningServiceAnswersCallersAndFreesItsPortWhenStopped()
        {
            TestStore.WritePackage("File System", "Listed", "");
            RunningService service = new RunningService();
            try
            {
                ISSISExecution remote = SSISRemoteExecutionService.CreateExecution(TestStore.Url);
                Assert.True(remote.IsReady);
                Assert.Contains("Listed", remote.GetPackages(new PackageLocation(null, "localhost", PackageSourceType.PackageStore)));
            }
            finally
            {
                service.StopAsService();
            }

            // Binding the listener's port succeeds only if the stopped service released it;
            // otherwise Start throws SocketException.
            TcpListener probe = new TcpListener(IPAddress.Any, RemoteExecutionListener.PortNumber);
            probe.Start();
            probe.Stop();
        }

        [Fact]
        public void InstallFlowGatesOnTheLicenceOffersVersionsByNameAndStoresTheChoice()
        {
            using (EULAForm eula = new EULAForm(RemoteExecutionListener.LongName))
            {
                // Controls are found by name, so renaming btnInstall, chkAgree,
                // grpSQLServerVersion or cmbDTS in the forms breaks this test.
                Button install = (Button)eula.Controls["btnInstall"];
                CheckBox agree = (CheckBox)eula.Controls["chkAgree"];
                Assert.False(install.Enabled);
                agree.Checked = true;
                Assert.True(install.Enabled);
            }

            TestStore.SetInstalledSSISVersions(150, 130);
            using (InstallerOptionsForm options = new InstallerOptionsForm(RemoteExecutionListener.LongName, SSISRemoteExecutionService.GetInstalledSSISVersions()))
            {
                ComboBox versions = (ComboBox)options.Controls["grpSQLServerVersion"].Controls["cmbDTS"];
                // Versions given as 150 then 130 are expected to appear ascending as release
                // years, 2016 then 2019, so index 1 maps back to 150.
                Assert.Equal(new[] { "2016", "2019" }, versions.Items.Cast<object>().Select(v => v.ToString()));
                versions.SelectedIndex = 1;
                Assert.Equal(150, options.InstallForSSISVersion);
                // This writes the test process's own configuration file, which GetInstallSummary
                // then reads back as 2019.
                SSISRemoteExecutionService.StoreSSISVersion(options.InstallForSSISVersion);
            }
            Assert.Contains("2019", SSISRemoteExecutionService.GetInstallSummary());
        }
    }
}
