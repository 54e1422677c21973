/*
 * Serializable value types that say where a package lives and which variable values to pass, used
 * by the execution classes and across remoting.
 */
using System;

namespace Salamander.Synchronization.SSISExecution
{
    [Serializable()]
    public struct PackageLocation
    {
        public String Path;
        public String SqlServerInstanceName;
        /// <summary>
        /// Decides how LoadPackage reads Path and whether SqlServerInstanceName is used.
        /// </summary>
        public PackageSourceType SourceType;

        public PackageLocation(string path, string instanceName, PackageSourceType sourceType)
        {
            this.Path = path;
            this.SqlServerInstanceName = instanceName;
            this.SourceType = sourceType;
        }
    }

    [Serializable()]
    public struct PackageVariable
    {
        public String QualifiedName;
        public Object Value;
        public TypeCode DataType;

        public PackageVariable(string qualifiedName, object value)
        {
            this.QualifiedName = qualifiedName;
            this.Value = value;
            // Empty means no type was given; GetPackageVariables fills this field from the
            // package, while SetVariables ignores it.
            this.DataType = TypeCode.Empty;
        }

        public PackageVariable(string qualifiedName, object value, TypeCode dataType)
            : this(qualifiedName, value)
        {
            this.DataType = dataType;
        }
    }
}
