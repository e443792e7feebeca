/*
 * A Visual Studio package that loads automatically in the no-solution UI context. Its static
 * constructor installs embedded-assembly resolution before any instance code runs. Initialize
 * registers a Tools-menu command that shows an about/license dialog and a context-menu command
 * that adds a UI project to the selected project. It also subscribes to startup completion, which
 * shows the license dialog and then, if licensed, checks for updates, and to solution opening,
 * which updates projects when licensed. Every command and event handler catches exceptions and
 * logs them.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Pelreria.VisualInstaller.Project;
using Pelreria.VisualInstaller.Project.Logger;
using Pelreria.VisualInstaller.UpdateCheck;

namespace Pelreria.VisualInstaller.Extension
{
    /// <summary>
    /// The Guid attribute takes the string constant because attribute arguments must be
    /// compile-time constants.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [Guid(GuidList.guidVisualInstallerExtPkgString)]
    [InstalledProductRegistration("#110", "#112", "1.0", IconResourceID = 400)]
    [ProvideAutoLoad(UIContextGuids80.NoSolution)]
    public sealed class VisualInstallerExtensionPackagex : Package
    {
        /// <summary>
        /// The DTE event objects are held in fields because EnvDTE subscriptions on a collected
        /// event object stop firing.
        /// </summary>
        private SolutionEvents _solutionEvents;
        private DTEEvents _dteEvents;

        /// <summary>
        /// Runs before Initialize, so types from embedded assemblies can be resolved when handler
        /// code is compiled and run.
        /// </summary>
        static VisualInstallerExtensionPackagex()
        {
            Costura.AssemblyLoader.Attach();
        }

        public VisualInstallerExtensionPackagex()
        {
        }

        /// <summary>
        /// Visual Studio calls this when it sites the package. It registers the menu commands and
        /// subscribes the handlers of Visual Studio's start and of an opened solution.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            // The "as" cast yields null if the service is missing; both Add methods then return
            // early and register no commands.
            var menuCommandService = GetBaseService(typeof(IMenuCommandService)) as OleMenuCommandService;
            AddToolMenuItem(menuCommandService);
            // Reuses ID 0x100 from the Tools command; the two commands differ only in command-set
            // GUID.
            AddMenuItemToContextMenu(menuCommandService, AddUiProject, (int) PkgCmdIDList.cmdidAddUiProject);
            _dteEvents = DTE.Events.DTEEvents;
            _dteEvents.OnStartupComplete += StartupComplete;
            _solutionEvents = DTE.Events.SolutionEvents;
            _solutionEvents.Opened += SolutionOpened;
        }

        public EnvDTE.DTE DTE
        {
            // Not cached; every access queries the global service provider.
            get { return GetGlobalService(typeof (EnvDTE.DTE)) as EnvDTE.DTE; }
        }

        public DTE2 DTE2
        {
            // The same object cast to DTE2; null if it does not implement that interface.
            get { return DTE as DTE2; }
        }

        private void AddToolMenuItem(OleMenuCommandService menuCommandService)
        {
            if (menuCommandService == null)
            {
                return;
            }
            var menuId = new CommandID(GuidList.guidVisualInstallerExtCmdSetTools, (int) PkgCmdIDList.cmdidToolsVisualInstaller);
            // A plain MenuCommand has no status query, so this item keeps its default enabled
            // state.
            var operationMenu = new MenuCommand(ToolItemCallback, menuId);
            menuCommandService.AddCommand(operationMenu);
        }

        void ToolItemCallback(object sender, EventArgs e)
        {
            try
            {
                Logger.WriteInfo("Initializing Tool item.");
                LicenseHelper.ShowLicenseDialog(AboutDialogMode.AboutInfo);
            }
            catch (Exception ex)
            {
                Logger.WriteError("Error opening about dialog: \n" + ex.Message);
                Base.UI.MessageBox.Show("Error opening about dialog.", "pelreria Visual Installer");
            }
        }

        /// <summary>
        /// The dialog is shown before the license check, and only a licensed state leads to the
        /// update check. Any failure, including from the dialog, is logged as a warning only.
        /// </summary>
        private void StartupComplete()
        {
            try
            {
                LicenseHelper.ShowLicenseDialog(AboutDialogMode.OnStudioOpen);
                if (!LicenseHelper.CheckLicense())
                {
                    return;
                }
                var localization = new UpdateAvailableLocalizationStrings("pelreria Visual Installer - Update", "Visual Installer update", "A newer version of Visual Installer is available", "Update now!", "Remind me later", "Update information:", "Never remind me for this version");
                CheckForUpdate.Check("https://downloads.example/software/VisualInstaller/updateinfo.xml", localization, Defines.BaseUserRegistryPath);
            }
            catch (Exception ex)
            {
                // Appends the inner exception, stack trace and source only when each is non-null.
                var message = String.Format("Exception checking online update: {0}", ex.Message);
                if (ex.InnerException != null)
                {
                    message = String.Format("{0}\nInnerException:{1}", message, ex.InnerException);
                }
                if (ex.StackTrace != null)
                {
                    message = String.Format("{0}\nStackTrace:{1}", message, ex.StackTrace);
                }
                if (ex.Source != null)
                {
                    message = String.Format("{0}\nSource:{1}", message, ex.Source);
                }
                Logger.WriteWarn(message);
            }
        }

        private object GetBaseService(Type t)
        {
            return GetService(t);
        }

        /// <summary>
        /// OleMenuCommand is used rather than MenuCommand because BeforeQueryStatus is needed to
        /// enable the item per selection.
        /// </summary>
        private void AddMenuItemToContextMenu(OleMenuCommandService menuCommandService, EventHandler menuItemCallback, int cmdId)
        {
            if (menuCommandService == null)
            {
                return;
            }
            Logger.WriteInfo("Add menu item to context menu.");
            var menuId = new CommandID(GuidList.guidVisualInstallerExtCmdSet, cmdId);
            var operationMenu = new OleMenuCommand(menuItemCallback, menuId);
            operationMenu.BeforeQueryStatus += SetCommandEnabledState;
            menuCommandService.AddCommand(operationMenu);
        }

        private void AddUiProject(object sender, EventArgs e)
        {
            try
            {
                Logger.WriteInfo("Click on context menu item for adding UI project to the bundle project.");
                if (!LicenseHelper.CheckLicenseForAddUI(true))
                {
                    return;
                }
                // No selected or resolvable project ends the click silently.
                var project = DTEAccess.GetProject(DTEAccess.GetSelectedProject(DTE));
                if (project == null)
                {
                    return;
                }
                project.AddUiProject(DTE, DTE2, false, false);
            }
            catch (Exception ex)
            {
                Logger.WriteError("Error adding UI project to the bundle project:\n{0}", ex.Message);
                var errorMessage = String.Format("Error adding pelreria Visual Installer UI project to the bundle.\nSee log file under  {0} for details.", Logger.LogFile);
                Base.UI.MessageBox.Show(errorMessage, "pelreria Visual Installer");
            }
        }

        /// <summary>
        /// ProjectException is shown to the user in a message box; any other exception is only
        /// logged.
        /// </summary>
        void SolutionOpened()
        {
            try
            {
                if (!LicenseHelper.CheckLicense())
                {
                    return;
                }
                ProjectUpdate.UpdateProjectsIfNecessary(DTE.Solution);
            }
            catch (ProjectException exception)
            {
                var errorMessage = String.Concat("Error occured during project update.", "\r\n\r\n", exception.Message);
                Logger.WriteError(errorMessage);
                Base.UI.MessageBox.Show(errorMessage, "pelreria Visual Installer");
            }
            catch (Exception exception)
            {
                Logger.WriteError("Error occured while checking if pelreria Visual Installer projects need update:\n{0}", exception.Message);
            }
        }

        /// <summary>
        /// Called before the context menu shows. The item is disabled first, so an early return or
        /// an exception leaves it disabled, including when no project is found and the next call
        /// throws.
        /// </summary>
        private void SetCommandEnabledState(object sender, EventArgs e)
        {
            try
            {
                var menu = (OleMenuCommand) sender;
                menu.Enabled = false;
                if (!LicenseHelper.CheckLicense())
                {
                    Logger.WriteInfo("Set menu item enabled to {0}.", menu.Enabled);
                    return;
                }
                var project = DTEAccess.GetProject(DTEAccess.GetSelectedProject(DTE));
                menu.Enabled = project.IsAddUiEnabled();
                Logger.WriteInfo("Set menu item enabled to {0}.", menu.Enabled);
            }
            catch (Exception exception)
            {
                Logger.WriteError("Error setting enabled status of menu item: {0}", exception.Message);
            }
        }
    }
}
