/*
 * Tests VisualInstallerProject, DTEAccess and ProjectUpdate against solutions written to disk and
 * opened through Host. OpenSolution writes a minimal MSBuild file for each project and a .sln
 * naming them, opens it and returns Host's DTE proxy; Dispose deletes the test's folder.
 */
using System;
using System.IO;
using System.Linq;
using EnvDTE;
using EnvDTE80;
using Pelreria.VisualInstaller.Project;
using VisualStudio;
using Xunit;

namespace Pelreria.VisualInstaller.Tests
{
    public class ProjectTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and its own
        /// Host.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly Host _host = new Host();

        /// <summary>
        /// Each project is "name:OutputType:VisualInstallerVersion", in a folder of its own.
        /// </summary>
        private DTE OpenSolution(params string[] projects)
        {
            var solution = "";
            foreach (var project in projects.Select(p => p.Split(':')))
            {
                Directory.CreateDirectory(Path.Combine(_folder, project[0]));
                File.WriteAllText(ProjectFile(project[0]), string.Format("<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><PropertyGroup><OutputType>{0}</OutputType>{1}</PropertyGroup></Project>", project[1], project.Length > 2 ? "<VisualInstallerVersion>" + project[2] + "</VisualInstallerVersion>" : ""));
                // The project path is relative, as in "Setup\Setup.viproj", and Host.Open resolves
                // it against the solution's folder; the doubled braces give literal ones.
                solution += string.Format("Project(\"{{2150E333-8FDC-42A3-9474-1A3956D46DE8}}\") = \"{0}\", \"{0}\\{0}.viproj\", \"{{{1}}}\"\r\nEndProject\r\n", project[0], Guid.NewGuid());
            }
            File.WriteAllText(Path.Combine(_folder, "Test.sln"), solution);
            _host.Open(Path.Combine(_folder, "Test.sln"));
            return (DTE) _host.Dte;
        }

        private string ProjectFile(string name)
        {
            return Path.Combine(_folder, name, name + ".viproj");
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void AddUiProjectWritesItAddsItToSolutionAndReferencesItFromBundle()
        {
            var dte = OpenSolution("Setup:Bundle:1.0.0.0", "Package:Package:1.0.0.0");
            _host.Select("Package");
            Assert.False(DTEAccess.GetProject(DTEAccess.GetSelectedProject(dte)).IsAddUiEnabled());
            _host.Select("Setup");
            var bundle = DTEAccess.GetProject(DTEAccess.GetSelectedProject(dte));
            Assert.True(bundle.IsAddUiEnabled());

            bundle.AddUiProject(dte, (DTE2) dte, false, false);

            var uiFile = Path.Combine(_folder, "Setup.UI", "Setup.UI.csproj");
            Assert.Equal("1.0.0.0", VisualInstallerProject.Load(uiFile).Version);
            // Host's AddFromFile appends, so the new project is the last one.
            Assert.Equal(uiFile, _host.Projects.Cast<EnvDTE.Project>().Last().FullName);
            Assert.Contains("Include=\"..\\Setup.UI\\Setup.UI.csproj\"", File.ReadAllText(ProjectFile("Setup")));
            // The reference just added matches UiReference exactly, which turns the entry off.
            Assert.False(DTEAccess.GetProject(DTEAccess.GetSelectedProject(dte)).IsAddUiEnabled());
        }

        [Fact]
        public void UpdateBringsOlderProjectsToInstalledVersionAndRefusesNewerOnes()
        {
            var dte = OpenSolution("Old:Bundle:0.9", "Plain:Library");
            var plain = File.ReadAllText(ProjectFile("Plain"));
            ProjectUpdate.UpdateProjectsIfNecessary(dte.Solution);
            Assert.Equal(Defines.ProductVersion.ToString(), VisualInstallerProject.Load(ProjectFile("Old")).Version);
            // Plain has no VisualInstallerVersion, so it is skipped and its file is unchanged.
            Assert.Equal(plain, File.ReadAllText(ProjectFile("Plain")));

            // Writing over Test.sln and opening it again leaves only New in the solution; Old and
            // Plain stay on disk but are not visited.
            dte = OpenSolution("New:Bundle:9.0");
            Assert.Contains("9.0", Assert.Throws<ProjectException>(() => ProjectUpdate.UpdateProjectsIfNecessary(dte.Solution)).Message);
        }
    }
}
