using System.IO;
using System.Linq;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;

namespace Pelreria.VisualInstaller.Project
{
    /// <summary>
    /// An MSBuild project file that holds a VisualInstallerVersion property. It is a bundle
    /// project when its OutputType is Bundle.
    /// </summary>
    public class VisualInstallerProject
    {
        private readonly string _fileName;
        private readonly XDocument _document;
        private readonly XNamespace _namespace;

        private VisualInstallerProject(string fileName)
        {
            _fileName = fileName;
            _document = XDocument.Load(fileName);
            _namespace = _document.Root.Name.Namespace;
        }

        public string Name
        {
            get { return Path.GetFileNameWithoutExtension(_fileName); }
        }

        public string Version
        {
            get { return Property("VisualInstallerVersion").Value; }
            set { Property("VisualInstallerVersion").Value = value; }
        }

        /// <summary>
        /// The bundle's reference to its UI project, "&lt;name&gt;.UI" in a folder beside the bundle's.
        /// </summary>
        private string UiReference
        {
            get { return string.Format(@"..\{0}.UI\{0}.UI.csproj", Name); }
        }

        /// <summary>
        /// Returns null where the file does not exist or holds no VisualInstallerVersion.
        /// </summary>
        public static VisualInstallerProject Load(string fileName)
        {
            var project = File.Exists(fileName) ? new VisualInstallerProject(fileName) : null;
            return project == null || project.Property("VisualInstallerVersion") == null ? null : project;
        }

        public bool IsAddUiEnabled()
        {
            var outputType = Property("OutputType");
            return outputType != null && outputType.Value == "Bundle" && !_document.Root.Descendants(_namespace + "ProjectReference").Any(r => (string) r.Attribute("Include") == UiReference);
        }

        /// <summary>
        /// Writes the UI project from the template, adds it to the open solution and references it
        /// from the bundle. The two flags are not needed by this work.
        /// </summary>
        public void AddUiProject(DTE dte, DTE2 dte2, bool overwrite, bool silent)
        {
            var uiFile = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(_fileName), UiReference.Replace('\\', Path.DirectorySeparatorChar)));
            using (var reader = new StreamReader(typeof(VisualInstallerProject).Assembly.GetManifestResourceStream("UIProject.template")))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(uiFile));
                File.WriteAllText(uiFile, reader.ReadToEnd().Replace("$safeprojectname$", Name + ".UI").Replace("$version$", Defines.ProductVersion.ToString()));
            }
            dte.Solution.AddFromFile(uiFile, false);
            _document.Root.Add(new XElement(_namespace + "ItemGroup", new XElement(_namespace + "ProjectReference", new XAttribute("Include", UiReference))));
            Save();
        }

        public void Save()
        {
            _document.Save(_fileName);
        }

        private XElement Property(string name)
        {
            return _document.Root.Elements(_namespace + "PropertyGroup").Elements(_namespace + name).FirstOrDefault();
        }
    }
}
