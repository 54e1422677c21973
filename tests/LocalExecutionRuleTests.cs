/*
 * Runs LocalExecution directly through CreateExecution(null), checking how passed variables are
 * validated and how failures without a mapped message are wrapped.
 */
using System;
using System.IO;
using Xunit;

namespace Salamander.Synchronization.SSISExecution.Tests
{
    // The rules under the jobs, on this machine's own LocalExecution
    public class LocalExecutionRuleTests
    {
        private readonly ISSISExecution local = SSISRemoteExecutionService.CreateExecution(null);

        [Fact]
        public void SetVariablesNamesEveryMissingVariableAndLeavesNullValuesAlone()
        {
            string output = Path.Combine(TestStore.Root, "rules.txt");
            TestStore.WritePackage("File System", "Rules",
                "<Variable Namespace=\"User\" Name=\"Text\" DataType=\"String\">default</Variable><WriteFile Path=\"" + output + "\">@[User::Text]</WriteFile>");
            PackageLocation location = new PackageLocation("Rules", "localhost", PackageSourceType.PackageStore);

            // All missing names are expected in passing order with plural wording, while the
            // existing User::Text between them is not named.
            SSISExecutionException missing = Assert.Throws<SSISExecutionException>(() => this.local.Execute(location, false,
                new PackageVariable("User::A", 1), new PackageVariable("User::Text", "set"), new PackageVariable("User::B", 2)));
            Assert.StartsWith("Passed variables User::A, User::B do not exist in the package.", missing.Message);

            // A null value is expected to leave the variable at its default, so the output file
            // reads "default".
            Assert.True(this.local.Execute(location, false, new PackageVariable("User::Text", null)).Success);
            Assert.Equal("default", File.ReadAllText(output));
        }

        [Fact]
        public void UnmappedFailuresKeepTheirOwnMessage()
        {
            PackageLocation absent = new PackageLocation(Path.Combine(TestStore.Root, "absent.dtsx"), null, PackageSourceType.FileSystem);
            // Loading a file that doesn't exist is expected to keep the runtime's own HRESULT
            // message naming the file, with a pointer to more information added.
            string unreadable = Assert.Throws<SSISExecutionException>(() => this.local.GetPackageVariables(absent)).Message;
            Assert.StartsWith("Exception from HRESULT", unreadable);
            Assert.Contains("absent.dtsx", unreadable);
            Assert.Contains("More information can be found here", unreadable);

            // An undefined source type such as 9 is expected to give an
            // ArgumentOutOfRangeException, wrapped so that the outer exception carries its message
            // unchanged.
            SSISExecutionException unknownSource = Assert.Throws<SSISExecutionException>(() => this.local.Execute(new PackageLocation("x", null, (PackageSourceType)9)));
            Assert.IsType<ArgumentOutOfRangeException>(unknownSource.InnerException);
            Assert.Equal(unknownSource.InnerException.Message, unknownSource.Message);
        }
    }
}
