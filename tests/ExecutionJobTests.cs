/*
 * xUnit tests that run every ISSISExecution operation against the remote path, using one service
 * shared by the whole class. Each test first writes packages in the stub runtime's XML through
 * TestStore.WritePackage. The folder "File System" serves the package store, "msdb" serves SQL
 * Server, and an empty folder name gives a plain file. The tests then check listing, reading
 * variables, executing with passed values, asynchronous runs, and the exception messages that
 * reach the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Salamander.Synchronization.SSISExecution.Tests
{
    /// <summary>
    /// xUnit builds this once, before the first test of ExecutionJobTests, and disposes it after
    /// the last, so the service stays up for the whole class.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        private readonly RunningService service = new RunningService();

        public ServiceFixture()
        {
            // Field initializers run before this constructor body, so the service already exists
            // when the remote execution object is created from TestStore.Url.
            this.Remote = SSISRemoteExecutionService.CreateExecution(TestStore.Url);
        }

        public ISSISExecution Remote { get; private set; }

        public void Dispose()
        {
            this.service.StopAsService();
        }
    }

    // Each job runs through CreateExecution against a listener that the service started
    public class ExecutionJobTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// Two user variables every generated package declares; Text defaults to "default" and
        /// Number to 0, which the async test relies on when it passes only Number.
        /// </summary>
        private const string Variables =
            "<Variable Namespace=\"User\" Name=\"Text\" DataType=\"String\">default</Variable>" +
            "<Variable Namespace=\"User\" Name=\"Number\" DataType=\"Int32\">0</Variable>";

        private readonly ISSISExecution remote;

        public ExecutionJobTests(ServiceFixture fixture)
        {
            this.remote = fixture.Remote;
        }

        // A package whose one task writes "@[User::Text] @[User::Number]" to the file output in the store's root
        private static string WriteTextPackage(string folder, string name, string output)
        {
            // Path.Combine with TestStore.Root puts the output under the root whichever folder
            // holds the package; the return value of WritePackage serves as the package path for
            // the file-system case.
            return TestStore.WritePackage(folder, name, Variables + "<WriteFile Path=\"" + Path.Combine(TestStore.Root, output) + "\">@[User::Text] @[User::Number]</WriteFile>");
        }

        private static PackageLocation Store(string name)
        {
            // Store(null) is used for listing the store, where no package name applies.
            return new PackageLocation(name, "localhost", PackageSourceType.PackageStore);
        }

        [Fact]
        public void IsReadyAndIsSSISInstalled()
        {
            Assert.True(this.remote.IsReady);
            Assert.True(this.remote.IsSSISInstalled());

            // Local checks are expected to follow TestStore.SetInstalledSSISVersions: with no
            // versions set IsSSISInstalled gives false, with 130 set it gives true.
            ISSISExecution local = SSISRemoteExecutionService.CreateExecution("");
            TestStore.SetInstalledSSISVersions();
            Assert.False(local.IsSSISInstalled());
            TestStore.SetInstalledSSISVersions(130);
            Assert.True(local.IsSSISInstalled());
        }

        [Fact]
        public void ListsThePackagesOfBothStores()
        {
            // Empty content gives packages with no variables or tasks; only their names matter for
            // listing.
            TestStore.WritePackage("File System", "InServiceStore", "");
            TestStore.WritePackage("msdb", "InMsdb", "");

            Assert.Contains("InServiceStore", this.remote.GetPackages(Store(null)));
            // The SQLServer source is expected to accept an instance name and to list the msdb
            // folder only, unlike PackageStore, which rejects one in the errors test.
            string[] msdb = this.remote.GetPackages(new PackageLocation(null, "localhost\\instance", PackageSourceType.SQLServer));
            Assert.Contains("InMsdb", msdb);
            Assert.DoesNotContain("InServiceStore", msdb);
        }

        [Fact]
        public void ReadsPackageVariablesWithAndWithoutSystemVariables()
        {
            TestStore.WritePackage("File System", "Typed", Variables +
                "<Variable Namespace=\"User\" Name=\"Letter\" DataType=\"Char\">c</Variable>" +
                "<Variable Namespace=\"User\" Name=\"Small\" DataType=\"Byte\">1</Variable>" +
                "<Variable Namespace=\"User\" Name=\"Thing\" DataType=\"Object\">o</Variable>");

            PackageVariable[] user = this.remote.GetPackageVariables(Store("Typed"));
            // System variables are left out by default, and the Char, Byte and Object variables
            // are expected to be dropped as well, leaving only the String and Int32 ones in file
            // order.
            Assert.Equal(new[] { "User::Text", "User::Number" }, user.Select(v => v.QualifiedName));
            Assert.Equal("default", user[0].Value);
            Assert.Equal(TypeCode.Int32, user[1].DataType);

            PackageVariable[] all = this.remote.GetPackageVariables(Store("Typed"), true);
            // With system variables included, System::PackageName comes first and holds the file
            // name without its extension.
            Assert.Equal(new[] { "System::PackageName", "User::Text", "User::Number" }, all.Select(v => v.QualifiedName));
            Assert.Equal("Typed", all[0].Value);
        }

        [Fact]
        public void ExecutesFromAFileAndBothStoresWithTheValuesPassed()
        {
            // For FileSystem the location name is the full path that WritePackage returned and no
            // server is given; the store sources take a bare package name.
            string file = WriteTextPackage("", "FromFile", "file.txt");
            WriteTextPackage("File System", "FromService", "service.txt");
            WriteTextPackage("msdb", "FromMsdb", "msdb.txt");

            this.AssertExecutionWrites(new PackageLocation(file, null, PackageSourceType.FileSystem), "file.txt");
            this.AssertExecutionWrites(Store("FromService"), "service.txt");
            this.AssertExecutionWrites(new PackageLocation("FromMsdb", "localhost", PackageSourceType.SQLServer), "msdb.txt");
        }

        private void AssertExecutionWrites(PackageLocation location, string output)
        {
            // Number is passed as the string "7" and converted to the Int32 variable, so for
            // "file.txt" the file should read "file.txt 7".
            SSISExecutionResult result = this.remote.Execute(location, false, new PackageVariable("User::Text", output), new PackageVariable("User::Number", "7"));
            Assert.True(result.Success);
            // A successful run is expected to carry an empty message array, not a null one.
            Assert.Empty(result.Messages);
            Assert.Equal(output + " 7", File.ReadAllText(Path.Combine(TestStore.Root, output)));
        }

        [Fact]
        public void FailingTaskGivesFalseWithItsErrorAndAsyncExecutionRunsOn()
        {
            // The output path points into a folder that doesn't exist, so the WriteFile task fails
            // while running and its error should come back as the single Error message.
            WriteTextPackage("File System", "Failing", Path.Combine("no such folder", "out.txt"));
            SSISExecutionResult failed = this.remote.Execute(Store("Failing"));
            Assert.False(failed.Success);
            Assert.Contains("no such folder", Assert.Single(failed.Messages).Message);
            Assert.Equal(SSISRuntimeMessageSeverity.Error, failed.Messages[0].Severity);

            string output = Path.Combine(TestStore.Root, "async.txt");
            WriteTextPackage("File System", "Async", "async.txt");
            // With async true, Execute is expected to return Success before the package has
            // finished, so the loop below polls up to 100 times at 100 ms, about ten seconds, for
            // the file; Text keeps its default, giving "default 3".
            Assert.True(this.remote.Execute(Store("Async"), true, new PackageVariable("User::Number", 3)).Success);
            for (int i = 0; i < 100 && !File.Exists(output); i++)
                Thread.Sleep(100);
            Assert.Equal("default 3", File.ReadAllText(output));
        }

        [Fact]
        public void ErrorsReachTheCallerWithLocalExecutionsMessages()
        {
            WriteTextPackage("File System", "Strict", "strict.txt");
            TestStore.WritePackage("File System", "UnknownTask", "<RunScript />");

            // A passed variable the package lacks, a value that can't convert to Int32, and a
            // package with an unknown task element are each expected to throw
            // SSISExecutionException with the wording checked here.
            Assert.StartsWith("Passed variable User::Missing does not exist in the package.",
                Assert.Throws<SSISExecutionException>(() => this.remote.Execute(Store("Strict"), false, new PackageVariable("User::Missing", 1))).Message);
            Assert.StartsWith("Unable to cast variable User::Number from datatype System.String to datatype Int32. Value is x",
                Assert.Throws<SSISExecutionException>(() => this.remote.Execute(Store("Strict"), false, new PackageVariable("User::Number", "x"))).Message);
            Assert.Equal("The package cannot execute because it contains tasks that failed to load.",
                Assert.Throws<SSISExecutionException>(() => this.remote.Execute(Store("UnknownTask"))).Message);
            // A server name with an instance part is rejected for the package store.
            Assert.StartsWith("Invalid server name.",
                Assert.Throws<SSISExecutionException>(() => this.remote.GetPackages(new PackageLocation(null, "localhost\\instance", PackageSourceType.PackageStore))).Message);

            // Points the runtime at an empty root so the store folder is missing; the finally
            // restores the root because later tests in the same process read this variable.
            Environment.SetEnvironmentVariable("SSIS_STORE_ROOT", Path.Combine(TestStore.Root, "empty"));
            try
            {
                Assert.Equal("Cannot find folder.",
                    Assert.Throws<SSISExecutionException>(() => this.remote.GetPackages(Store(null))).Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SSIS_STORE_ROOT", TestStore.Root);
            }
        }
    }
}
