/*
 * Offers an update when a downloaded XML description names a version newer than this assembly's.
 * The check stops silently when that version is not newer, or when the user earlier chose never to
 * be reminded of exactly that version, a choice kept under the caller's registry path. Otherwise a
 * modal Windows Forms dialog built in code shows the texts and the update information. Update
 * opens DownloadUrl, and the checkbox records the version.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Pelreria.VisualInstaller.UpdateCheck
{
    public static class CheckForUpdate
    {
        private const string NeverRemindVersionName = "NeverRemindVersion";

        /// <summary>
        /// The update information is an UpdateInfo element holding Version, DownloadUrl and
        /// Information. Failures go back to the caller.
        /// </summary>
        public static void Check(string url, UpdateAvailableLocalizationStrings localization, string registryPath)
        {
            XElement info;
            using (var client = new WebClient())
            {
                info = XDocument.Parse(client.DownloadString(url)).Root;
            }
            // A missing Version element gives null here, which the Version constructor rejects
            // with an exception.
            var version = new Version((string) info.Element("Version"));
            if (version <= typeof(CheckForUpdate).Assembly.GetName().Version)
            {
                return;
            }
            using (var registryKey = Registry.CurrentUser.CreateSubKey(registryPath))
            {
                if ((string) registryKey.GetValue(NeverRemindVersionName) == version.ToString())
                {
                    return;
                }
                var neverRemind = new CheckBox { Text = localization.NeverRemind, AutoSize = true };
                var update = new Button { Text = localization.UpdateButton, AutoSize = true, DialogResult = DialogResult.OK };
                var later = new Button { Text = localization.RemindLaterButton, AutoSize = true, DialogResult = DialogResult.Cancel };
                var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };
                panel.Controls.AddRange(new Control[]
                {
                    new Label { Text = localization.Heading, AutoSize = true },
                    new Label { Text = localization.Message, AutoSize = true },
                    new Label { Text = localization.UpdateInformationLabel, AutoSize = true },
                    new TextBox { Text = (string) info.Element("Information"), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 400, Height = 120 },
                    neverRemind, update, later
                });
                using (var form = new Form { Text = localization.WindowTitle, Width = 450, Height = 380 })
                {
                    form.Controls.Add(panel);
                    // Update carries DialogResult.OK; Later and closing the window give Cancel.
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        Process.Start((string) info.Element("DownloadUrl"));
                    }
                }
                // The choice is saved whichever button closed the dialog.
                if (neverRemind.Checked)
                {
                    registryKey.SetValue(NeverRemindVersionName, version.ToString());
                }
            }
        }
    }
}
