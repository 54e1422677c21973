// Stand-in for the SSIS runtime (Microsoft.SqlServer.Dts.Runtime), the engine that ships with SQL Server and
// can't run on this machine. It holds only the members that src/ calls, and does their work in a plain way.
//
// A package is a file (name.dtsx) in this stand-in's own plain XML:
//   <Package>
//     <Variable Namespace="User" Name="Greeting" DataType="String">Hello</Variable>
//     <WriteFile Path="/tmp/greeting.txt">@[User::Greeting], world</WriteFile>
//   </Package>
// A variable's DataType is the name of a System.TypeCode. WriteFile is the one kind of task: it writes its text,
// in which @[Namespace::Name] stands for that variable's current value, to its path. Tasks run in order.
// Every package also has the system variable System::PackageName, its file name without the extension.
//
// A server's package stores are folders under the root that the environment variable SSIS_STORE_ROOT names:
// the SSIS service's store is the folder "File System" there and SQL Server's (msdb) the folder "msdb".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.SqlServer.Dts.Runtime
{
    public enum DTSExecResult
    {
        Success,
        Failure
    }

    public interface IDTSEvents
    {
        void OnError(int errorCode, string description);
    }

    [Serializable()]
    public class DtsGenericException : Exception
    {
        internal const int InstanceNotSupported = -1073717077;
        internal const int FolderNotFound = -1073659831;
        internal const int TasksFailedToLoad = -1073676251;
        internal const int PackageNotLoaded = -1073676268;

        internal DtsGenericException(int errorCode, string detail)
            : base(String.Format("Exception from HRESULT: 0x{0:X8}. {1}", errorCode, detail))
        {
            this.HResult = errorCode;
        }

        protected DtsGenericException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public int ErrorCode
        {
            get { return this.HResult; }
        }
    }

    public class Application
    {
        public PackageInfos GetDtsServerPackageInfos(string folder, string server)
        {
            CheckServerName(server);
            return ListStore(folder);
        }

        public PackageInfos GetPackageInfos(string folder, string server, string user, string password)
        {
            // Server, user and password are ignored in this stub, which reads the msdb folder
            // under SSIS_STORE_ROOT; the real Application connects to the named SQL Server with
            // them.
            return ListStore("msdb\\" + folder);
        }

        public Package LoadPackage(string fileName, IDTSEvents events)
        {
            try
            {
                // The events argument is ignored here, so load problems come back only as the
                // thrown exception, whereas the real runtime also reports them through events.
                return new Package(XDocument.Load(fileName).Root, Path.GetFileNameWithoutExtension(fileName));
            }
            catch (Exception exp)
            {
                throw new DtsGenericException(DtsGenericException.PackageNotLoaded, exp.Message);
            }
        }

        public Package LoadFromDtsServer(string packagePath, string server, IDTSEvents events)
        {
            CheckServerName(server);
            return this.LoadPackage(StorePath(packagePath) + ".dtsx", events);
        }

        public Package LoadFromSqlServer(string packagePath, string server, string user, string password, IDTSEvents events)
        {
            // Server, user and password are ignored here as well, where the real call loads from
            // the named server's msdb.
            return this.LoadPackage(StorePath("msdb" + packagePath) + ".dtsx", events);
        }

        private static string StorePath(string path)
        {
            string root = Environment.GetEnvironmentVariable("SSIS_STORE_ROOT") ?? String.Empty;
            return Path.Combine(root, path.Replace('\\', Path.DirectorySeparatorChar));
        }

        private static PackageInfos ListStore(string folder)
        {
            string path = StorePath(folder);
            if (!Directory.Exists(path))
                throw new DtsGenericException(DtsGenericException.FolderNotFound, "Cannot find folder " + folder);
            return new PackageInfos(Directory.GetFiles(path, "*.dtsx").OrderBy(f => f).Select(f => new PackageInfo(Path.GetFileNameWithoutExtension(f))));
        }

        private static void CheckServerName(string server)
        {
            if (server != null && server.Contains("\\"))
                throw new DtsGenericException(DtsGenericException.InstanceNotSupported, "The SSIS service does not support instance names: " + server);
        }
    }

    public class ItemEnumerator<T>
    {
        private readonly IEnumerator<T> items;

        internal ItemEnumerator(IEnumerable<T> items)
        {
            this.items = items.GetEnumerator();
        }

        public bool MoveNext()
        {
            return this.items.MoveNext();
        }

        public T Current
        {
            get { return this.items.Current; }
        }
    }

    public class PackageInfoEnumerator : ItemEnumerator<PackageInfo>
    {
        internal PackageInfoEnumerator(IEnumerable<PackageInfo> items) : base(items) { }
    }

    public class VariableEnumerator : ItemEnumerator<Variable>
    {
        internal VariableEnumerator(IEnumerable<Variable> items) : base(items) { }
    }

    public class PackageInfo
    {
        internal PackageInfo(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }

    public class PackageInfos
    {
        private readonly List<PackageInfo> items;

        internal PackageInfos(IEnumerable<PackageInfo> items)
        {
            this.items = items.ToList();
        }

        public PackageInfoEnumerator GetEnumerator()
        {
            return new PackageInfoEnumerator(this.items);
        }
    }

    public class Variable
    {
        internal Variable(string nameSpace, string name, TypeCode dataType, object value)
        {
            this.Namespace = nameSpace;
            this.QualifiedName = nameSpace + "::" + name;
            this.DataType = dataType;
            this.Value = value;
        }

        public string Namespace { get; private set; }
        public string QualifiedName { get; private set; }
        public TypeCode DataType { get; private set; }
        public object Value { get; set; }
    }

    public class Variables
    {
        private readonly List<Variable> items = new List<Variable>();

        internal void Add(Variable variable)
        {
            this.items.Add(variable);
        }

        public int Count
        {
            get { return this.items.Count; }
        }

        public VariableEnumerator GetEnumerator()
        {
            return new VariableEnumerator(this.items);
        }

        public bool Contains(string qualifiedName)
        {
            return this[qualifiedName] != null;
        }

        public Variable this[string qualifiedName]
        {
            get { return this.items.Find(v => v.QualifiedName == qualifiedName); }
        }
    }

    public class Package : IDisposable
    {
        private readonly List<XElement> tasks = new List<XElement>();

        internal Package(XElement root, string name)
        {
            this.Variables = new Variables();
            this.Variables.Add(new Variable("System", "PackageName", TypeCode.String, name));
            foreach (XElement element in root.Elements())
            {
                if (element.Name == "Variable")
                {
                    TypeCode dataType = (TypeCode)Enum.Parse(typeof(TypeCode), (string)element.Attribute("DataType"));
                    object value = Convert.ChangeType(element.Value, dataType, CultureInfo.InvariantCulture);
                    this.Variables.Add(new Variable((string)element.Attribute("Namespace"), (string)element.Attribute("Name"), dataType, value));
                }
                else
                {
                    this.tasks.Add(element);
                }
            }
        }

        public Variables Variables { get; private set; }

        public DTSExecResult Execute()
        {
            return this.Execute(null, null, null, null, null);
        }

        /// <summary>
        /// Only events is used; connections, variables, log and transaction are ignored, whereas
        /// the real Package.Execute applies them to the run.
        /// </summary>
        public DTSExecResult Execute(object connections, object variables, IDTSEvents events, object log, object transaction)
        {
            XElement unknown = this.tasks.Find(t => t.Name != "WriteFile");
            if (unknown != null)
                throw new DtsGenericException(DtsGenericException.TasksFailedToLoad, "Unknown task " + unknown.Name);

            foreach (XElement task in this.tasks)
            {
                try
                {
                    string text = Regex.Replace(task.Value, @"@\[([^\]]+)\]", m => this.Variables.Contains(m.Groups[1].Value)
                        ? Convert.ToString(this.Variables[m.Groups[1].Value].Value, CultureInfo.InvariantCulture)
                        : m.Value);
                    File.WriteAllText((string)task.Attribute("Path"), text);
                }
                catch (Exception exp)
                {
                    if (events != null)
                        events.OnError(exp.HResult, exp.Message);
                    return DTSExecResult.Failure;
                }
            }
            return DTSExecResult.Success;
        }

        /// <summary>
        /// Does nothing in this stub; the real Package releases its underlying native objects here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
