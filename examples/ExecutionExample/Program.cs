using System;
using System.Collections.Generic;
using Salamander.Synchronization.SSISExecution;

// Usage: ExecutionExample.exe URL SOURCE-TYPE SERVER [PACKAGE-PATH [Namespace::Name=Value ...]]
// URL is tcp://host:50017/BribeNo17 for the service on that host, or "" for this machine.
// Without a package path it lists the store's packages; with one it prints the package's variables,
// then executes it with the given values and prints the result.
class Program
{
    static int Main(string[] args)
    {
        ISSISExecution execution = SSISRemoteExecutionService.CreateExecution(args[0]);
        PackageSourceType sourceType = (PackageSourceType)Enum.Parse(typeof(PackageSourceType), args[1]);
        if (args.Length < 4)
        {
            foreach (string name in execution.GetPackages(new PackageLocation(null, args[2], sourceType)))
                Console.WriteLine(name);
            return 0;
        }

        PackageLocation location = new PackageLocation(args[3], args[2], sourceType);
        foreach (PackageVariable variable in execution.GetPackageVariables(location))
            Console.WriteLine("{0} ({1}) = {2}", variable.QualifiedName, variable.DataType, variable.Value);

        List<PackageVariable> values = new List<PackageVariable>();
        for (int i = 4; i < args.Length; i++)
        {
            int separator = args[i].IndexOf('=');
            values.Add(new PackageVariable(args[i].Substring(0, separator), args[i].Substring(separator + 1)));
        }

        SSISExecutionResult result = execution.Execute(location, false, values.ToArray());
        Console.WriteLine(result.Success ? "Success" : "Failure");
        foreach (SSISRuntimeMessage message in result.Messages ?? new SSISRuntimeMessage[0])
            Console.WriteLine("{0}: {1}", message.Severity, message.Message);
        return result.Success ? 0 : 1;
    }
}
