using System;

namespace Pelreria.VisualInstaller.Project
{
    public static class Defines
    {
        /// <summary>
        /// The product's key under HKEY_CURRENT_USER.
        /// </summary>
        public const string BaseUserRegistryPath = @"Software\pelreria\VisualInstaller";

        /// <summary>
        /// The installed product's version, which is the version of its assemblies.
        /// </summary>
        public static readonly Version ProductVersion = typeof(Defines).Assembly.GetName().Version;
    }

    public enum AboutDialogMode
    {
        AboutInfo,
        OnStudioOpen
    }
}
