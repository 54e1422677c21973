/*
 * Declares the contract for listing, inspecting and executing SSIS packages;
 * SSISRemoteExecutionService.CreateExecution returns a local or a remote implementation of it.
 */
namespace Salamander.Synchronization.SSISExecution
{
    public enum PackageSourceType
    {
        FileSystem,
        PackageStore,
        SQLServer
    }

    public interface ISSISExecution
    {
        bool IsReady { get; }

        string[] GetPackages(PackageLocation location);

        SSISExecutionResult Execute(PackageLocation location, bool async = false, params PackageVariable[] variables);

        PackageVariable[] GetPackageVariables(PackageLocation location, bool includeSystemVariables = false);

        bool IsSSISInstalled();
    }
}
