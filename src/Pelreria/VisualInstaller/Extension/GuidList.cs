/*
 * Holds the package GUID and two command-set GUIDs as string constants for attribute use, plus
 * parsed Guid values for building command IDs.
 */
using System;

namespace Pelreria.VisualInstaller.Extension
{
    static class GuidList
    {
        public const string guidVisualInstallerExtPkgString = "dcae507e-3cab-4e8b-94e9-c79d97851d33";
        public const string guidVisualInstallerExtCmdSetString = "2a72e4c8-f7d3-4dd9-93ec-c73dbb229a84";
        public const string guidVisualInstallerExtCmdSetToolString = "617590C3-31A2-4A49-881B-60CFD54AA655";

        /// <summary>
        /// Parsed once during type initialization; attributes need the constant strings instead.
        /// </summary>
        public static readonly Guid guidVisualInstallerExtCmdSet = new Guid(guidVisualInstallerExtCmdSetString);
        public static readonly Guid guidVisualInstallerExtCmdSetTools = new Guid(guidVisualInstallerExtCmdSetToolString);
    };
}
