// Stand-in for Visual Studio, the host that loads the extension: it loads the built extension,
// sites its package as Visual Studio does, raises OnStartupComplete, then reads typed commands.
// Its COM objects (DTE, Events, Solution, Project, the activity log) are ComObject proxies that
// answer only the members that the extension calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudio
{
    /// <summary>
    /// A transparent proxy that casts to any interface. A member missing from its table returns
    /// the default of its return type.
    /// </summary>
    public class ComObject : RealProxy, IRemotingTypeInfo, IEnumerable
    {
        private readonly Dictionary<string, Func<object[], object>> _members = new Dictionary<string, Func<object[], object>>();

        public ComObject() : base(typeof(MarshalByRefObject))
        {
        }

        public object Object
        {
            get { return GetTransparentProxy(); }
        }

        public string TypeName { get; set; }

        public void Add(string member, Func<object[], object> answer)
        {
            _members.Add(member, answer);
        }

        public bool CanCastTo(Type fromType, object o)
        {
            return true;
        }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage) message;
            Func<object[], object> answer;
            var result = _members.TryGetValue(call.MethodName, out answer) ? answer(call.Args) : null;
            var returnType = ((MethodInfo) call.MethodBase).ReturnType;
            if (returnType == typeof(void))
            {
                result = null;
            }
            else if (result == null && returnType.IsValueType)
            {
                result = Activator.CreateInstance(returnType);
            }
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _members.Keys.GetEnumerator();
        }
    }

    public class Host : Microsoft.VisualStudio.OLE.Interop.IServiceProvider
    {
        // The package's menu entries, as its GuidList and PkgCmdIDList give them.
        public static readonly Guid ToolsCommandSet = new Guid("617590C3-31A2-4A49-881B-60CFD54AA655");
        public static readonly Guid ContextCommandSet = new Guid("2a72e4c8-f7d3-4dd9-93ec-c73dbb229a84");
        public const uint CommandId = 0x100;

        private readonly Dictionary<Guid, object> _services = new Dictionary<Guid, object>();
        private Delegate _startupComplete;
        private Delegate _solutionOpened;
        private object[] _selected = new object[0];

        public Host()
        {
            Projects = new List<object>();
            // AddFromFile ignores its second argument and always adds the project to the open
            // solution; in Visual Studio, true closes the open solution and puts the project in a
            // new one.
            var solution = new ComObject
            {
                { "get_Projects", a => new ComObject { { "GetEnumerator", b => Projects.GetEnumerator() } }.Object },
                { "AddFromFile", a => AddProject(Path.GetFileNameWithoutExtension((string) a[0]), Path.GetFullPath((string) a[0])) }
            }.Object;
            var events = new ComObject
            {
                { "get_DTEEvents", a => new ComObject { { "add_OnStartupComplete", b => _startupComplete = (Delegate) b[0] } }.Object },
                { "get_SolutionEvents", a => new ComObject { { "add_Opened", b => _solutionOpened = (Delegate) b[0] } }.Object }
            }.Object;
            // DTE, which is also DTE2.
            Dte = new ComObject { { "get_Events", a => events }, { "get_Solution", a => solution }, { "get_ActiveSolutionProjects", a => _selected } }.Object;
            _services.Add(typeof(EnvDTE.DTE).GUID, Dte);
            _services.Add(typeof(SVsActivityLog).GUID, new ComObject().Object);
        }

        public object Dte { get; private set; }

        /// <summary>
        /// The open solution's projects.
        /// </summary>
        public List<object> Projects { get; private set; }

        public object Package { get; private set; }

        /// <summary>
        /// Siting the package makes it initialize itself.
        /// </summary>
        public void Load(string extensionFile)
        {
            var assembly = Assembly.LoadFrom(extensionFile);
            Package = Activator.CreateInstance(assembly.GetTypes().First(t => t.IsDefined(typeof(PackageRegistrationAttribute), false)));
            ((IVsPackage) Package).SetSite(this);
        }

        public int Open(string solutionFile)
        {
            Projects.Clear();
            _selected = new object[0];
            var folder = Path.GetDirectoryName(Path.GetFullPath(solutionFile));
            foreach (Match project in Regex.Matches(File.ReadAllText(solutionFile), "^Project\\(\"[^\"]*\"\\) = \"([^\"]*)\", \"([^\"]*)\"", RegexOptions.Multiline))
            {
                AddProject(project.Groups[1].Value, Path.Combine(folder, project.Groups[2].Value.Replace('\\', Path.DirectorySeparatorChar)));
            }
            Raise(_solutionOpened);
            return Projects.Count;
        }

        public bool Select(string projectName)
        {
            _selected = Projects.Where(p => ((EnvDTE.Project) p).Name == projectName).ToArray();
            return _selected.Length > 0;
        }

        /// <summary>
        /// Returns the command's OLECMDF flags: 1 supported, 2 enabled.
        /// </summary>
        public uint QueryStatus(Guid commandSet, uint commandId)
        {
            var commands = new[] { new OLECMD { cmdID = commandId } };
            ((IOleCommandTarget) Package).QueryStatus(ref commandSet, 1, commands, IntPtr.Zero);
            return commands[0].cmdf;
        }

        public void Exec(Guid commandSet, uint commandId)
        {
            ((IOleCommandTarget) Package).Exec(ref commandSet, commandId, 0, IntPtr.Zero, IntPtr.Zero);
        }

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            object service;
            // The requested interface id is ignored and the service's IUnknown is returned,
            // whereas a COM QueryService returns the interface that riid asks for.
            ppvObject = _services.TryGetValue(guidService, out service) ? Marshal.GetIUnknownForObject(service) : IntPtr.Zero;
            return service == null ? unchecked((int) 0x80004002) : 0;
        }

        private object AddProject(string name, string fullName)
        {
            var project = new ComObject { { "get_Name", a => name }, { "get_FullName", a => fullName } }.Object;
            Projects.Add(project);
            return project;
        }

        private static void Raise(Delegate handler)
        {
            if (handler != null)
            {
                handler.DynamicInvoke();
            }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            var host = new Host();
            host.Load(args[0]);
            Raise(host._startupComplete);
            Console.WriteLine("Started. Commands: open <solution.sln>, select <project name>, tools, addui, quit");
            for (string line; (line = Console.ReadLine()) != null && line != "quit";)
            {
                var argument = line.Substring(line.IndexOf(' ') + 1);
                try
                {
                    if (line.StartsWith("open "))
                    {
                        Console.WriteLine("Opened {0} with {1} projects.", argument, host.Open(argument));
                    }
                    else if (line.StartsWith("select "))
                    {
                        Console.WriteLine(host.Select(argument) ? "Selected {0}." : "No project {0}.", argument);
                    }
                    else if (line == "tools")
                    {
                        host.Exec(ToolsCommandSet, CommandId);
                        Console.WriteLine("Clicked the Tools entry.");
                    }
                    else if (line == "addui")
                    {
                        var enabled = (host.QueryStatus(ContextCommandSet, CommandId) & 2) != 0;
                        Console.WriteLine("The Add UI project entry is {0}.", enabled ? "enabled; clicked it" : "disabled");
                        if (enabled)
                        {
                            host.Exec(ContextCommandSet, CommandId);
                        }
                    }
                }
                catch (Exception exception)
                {
                    Console.WriteLine("Failed: {0}", exception.Message);
                }
            }
        }
    }
}
