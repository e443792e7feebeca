/*
 * Command IDs; both are 0x100 and are told apart by their command-set GUIDs.
 */
using System.CodeDom.Compiler;

namespace Pelreria.VisualInstaller.Extension
{
    static class PkgCmdIDList
    {
        public const uint cmdidAddUiProject = 0x100;

        public const uint cmdidToolsVisualInstaller = 0x100;
    }
}
