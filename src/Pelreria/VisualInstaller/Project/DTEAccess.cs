using System;
using EnvDTE;

namespace Pelreria.VisualInstaller.Project
{
    public static class DTEAccess
    {
        /// <summary>
        /// Returns the project selected in Solution Explorer, or null.
        /// </summary>
        public static EnvDTE.Project GetSelectedProject(DTE dte)
        {
            var projects = dte.ActiveSolutionProjects as Array;
            return projects == null || projects.Length == 0 ? null : projects.GetValue(0) as EnvDTE.Project;
        }

        /// <summary>
        /// Returns null where the project is not a Visual Installer project.
        /// </summary>
        public static VisualInstallerProject GetProject(EnvDTE.Project project)
        {
            return project == null ? null : VisualInstallerProject.Load(project.FullName);
        }
    }
}
