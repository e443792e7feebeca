/*
 * Loads the built extension from the test output folder and checks three things: its menu entries
 * through Host, its embedded-assembly loader through reflection, and the licence check against the
 * current user's registry.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Pelreria.VisualInstaller.Project;
using Pelreria.VisualInstaller.Project.Logger;
using VisualStudio;
using Xunit;

namespace Pelreria.VisualInstaller.Tests
{
    public class PackageTests
    {
        private static readonly string ExtensionFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pelreria.VisualInstaller.Extension.dll");

        [Fact]
        public void SitedPackageRegistersBothEntriesAndLeavesAddUiDisabledWithoutLicence()
        {
            var host = new Host();
            host.Load(ExtensionFile);
            // Per QueryStatus's flags, 3 means supported and enabled and 1 means supported but
            // disabled, so without a licence only the Tools entry works.
            Assert.Equal(3u, host.QueryStatus(Host.ToolsCommandSet, Host.CommandId));
            Assert.Equal(1u, host.QueryStatus(Host.ContextCommandSet, Host.CommandId));
            // Only the log's last line is checked, so lines from earlier runs do not matter.
            Assert.EndsWith("INFO Set menu item enabled to False." + Environment.NewLine, File.ReadAllText(Logger.LogFile));
        }

        [Fact]
        public void AssemblyLoaderServesProductLibraryFromResourcesAndCachesMisses()
        {
            var loader = Assembly.LoadFrom(ExtensionFile).GetType("Costura.AssemblyLoader");
            Func<string, Assembly> resolve = name => (Assembly) loader.GetMethod("ResolveAssembly").Invoke(null, new object[] { name });
            var library = resolve("Pelreria.Base.UI, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null");
            // An empty Location shows the library was loaded from bytes rather than from a file.
            Assert.Equal("", library.Location);
            Assert.NotNull(library.GetType("Pelreria.Base.UI.MessageBox"));
            Assert.Null(resolve("Pelreria.Missing"));
            // The unresolved name is remembered in nullCache, and the second call still gives
            // null.
            Assert.True(((IDictionary) loader.GetField("nullCache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Contains("Pelreria.Missing"));
            Assert.Null(resolve("Pelreria.Missing"));
        }

        [Fact]
        public void NoKeptKeyAndForgedKeyLeaveProductUnlicensed()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Defines.BaseUserRegistryPath))
            using (var forger = new RSACryptoServiceProvider(2048))
            {
                // Passing false makes DeleteValue quiet when no value exists.
                key.DeleteValue("LicenseKey", false);
                Assert.False(LicenseHelper.CheckLicense());
                Assert.False(LicenseHelper.CheckLicenseForAddUI(false));
                // A signature made with a fresh key, not the product's, must fail to verify.
                key.SetValue("LicenseKey", "Someone:" + Convert.ToBase64String(forger.SignData(Encoding.UTF8.GetBytes("Someone"), "SHA256")));
                Assert.False(LicenseHelper.CheckLicense());
                key.DeleteValue("LicenseKey");
            }
        }
    }
}
