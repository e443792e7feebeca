using System;
using EnvDTE;

namespace Pelreria.VisualInstaller.Project
{
    public static class ProjectUpdate
    {
        /// <summary>
        /// Each Visual Installer project that an older version made is brought to the installed
        /// version and saved. One that a newer version made throws ProjectException.
        /// </summary>
        public static void UpdateProjectsIfNecessary(Solution solution)
        {
            foreach (EnvDTE.Project dteProject in solution.Projects)
            {
                var project = DTEAccess.GetProject(dteProject);
                if (project == null)
                {
                    continue;
                }
                var version = new Version(project.Version);
                if (version > Defines.ProductVersion)
                {
                    throw new ProjectException(String.Format("The project {0} was made by pelreria Visual Installer {1}, which is newer than the installed version {2}.\r\nInstall pelreria Visual Installer {1} or newer to open it.", project.Name, version, Defines.ProductVersion));
                }
                if (version < Defines.ProductVersion)
                {
                    project.Version = Defines.ProductVersion.ToString();
                    project.Save();
                }
            }
        }
    }
}
