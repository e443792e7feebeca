/*
 * Each test calls Check in a case where it returns or throws before any dialog, and keeps its
 * choice under a registry path of its own, apart from the product's.
 */
using System;
using System.IO;
using System.Net;
using Microsoft.Win32;
using Pelreria.VisualInstaller.UpdateCheck;
using Xunit;

namespace Pelreria.VisualInstaller.Tests
{
    /// <summary>
    /// Check opens a dialog only where it offers an update; without a display that throws.
    /// </summary>
    public class UpdateCheckTests
    {
        private const string RegistryPath = @"Software\pelreria\VisualInstallerTests";
        private static readonly UpdateAvailableLocalizationStrings Texts = new UpdateAvailableLocalizationStrings("title", "heading", "message", "update", "later", "information", "never");

        [Fact]
        public void InstalledVersionIsNotOffered()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "<UpdateInfo><Version>1.0.0.0</Version><DownloadUrl>file:///none</DownloadUrl><Information /></UpdateInfo>");
            CheckForUpdate.Check(new Uri(file).AbsoluteUri, Texts, RegistryPath);
            File.Delete(file);
        }

        [Fact]
        public void DeclinedVersionIsNotOffered()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                key.SetValue("NeverRemindVersion", "1.1.0.0");
            }
            CheckForUpdate.Check(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updateinfo.xml")).AbsoluteUri, Texts, RegistryPath);
        }

        [Fact]
        public void UnreadableAddressFails()
        {
            // The WebException from the download reaches the caller unchanged.
            Assert.Throws<WebException>(() => CheckForUpdate.Check("file:///nonexistent/updateinfo.xml", Texts, RegistryPath));
        }
    }
}
