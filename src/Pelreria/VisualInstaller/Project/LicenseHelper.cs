/*
 * Decides whether the product is licensed by reading a licence key from the current user's
 * registry key and verifying its signature against the embedded public key. CheckLicense and
 * CheckLicenseForAddUI read the stored key on every call, so nothing is cached and a key saved by
 * the dialog counts at once. ShowLicenseDialog builds a small modal Windows Forms window in code.
 * Its Activate button verifies a typed key and stores it only if it verifies, under the same
 * registry value that StoredKey reads.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Pelreria.VisualInstaller.Project
{
    /// <summary>
    /// A licence key is "&lt;licensee&gt;:&lt;signature&gt;", the signature being the licensee's name signed
    /// with the product's RSA key (SHA-256, PKCS #1). Only the public half of that key is held here.
    /// </summary>
    public static class LicenseHelper
    {
        private const string PublicKey = "<RSAKeyValue><Modulus>tGRbJsZyI6KCHD5To0jLXkU+puwzd8usxyV+RaHM2Qag7oZlOo+vQe9wAPjtZoz3sCD4I6JaGL9tx0gIvqip8XWgSf/zAubHxLsEJGs2adpB8Cglc3ucQOwWTgCF9r64KgfHrhteZXRp0+SsvgFnTX9Rj/qZ4eLnePssr+/0oQNAhFo3BiWTpmoSNEnbM87U2hm09PQPVaB2kJUp6ndCaUM3CdZO3c+uEfloTaOm4zIQU5Mzsg+SXURtQpZUUXv2A3SdV8zc9oPNfur1bNQ6KWsaSnTz/sjqjHaSclW6YlQN0ZIA8eed2Ksc/iZRRI9jo/HJuCqUvWKf3TWZg7M8tw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private const string LicenseKeyName = "LicenseKey";

        public static bool CheckLicense()
        {
            return Licensee(StoredKey()) != null;
        }

        public static bool CheckLicenseForAddUI(bool showDialog)
        {
            if (!CheckLicense() && showDialog)
            {
                ShowLicenseDialog(AboutDialogMode.AboutInfo);
            }
            // CheckLicense is asked again here rather than reusing the first answer, so a key
            // activated in the dialog above makes this call return true.
            return CheckLicense();
        }

        public static void ShowLicenseDialog(AboutDialogMode mode)
        {
            // AboutInfo always opens the dialog; OnStudioOpen opens it only while unlicensed.
            if (mode == AboutDialogMode.OnStudioOpen && CheckLicense())
            {
                return;
            }
            var licensee = Licensee(StoredKey());
            var status = new Label { Text = licensee == null ? "Not licensed." : "Licensed to " + licensee + ".", AutoSize = true };
            var keyBox = new TextBox { Width = 400 };
            var activate = new Button { Text = "Activate", AutoSize = true };
            var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
            activate.Click += (s, e) =>
            {
                var key = keyBox.Text.Trim();
                // An invalid key is only reported: the stored key stays as it was and the dialog
                // stays open.
                if (Licensee(key) == null)
                {
                    status.Text = "This licence key is not valid.";
                    return;
                }
                using (var registryKey = Registry.CurrentUser.CreateSubKey(Defines.BaseUserRegistryPath))
                {
                    registryKey.SetValue(LicenseKeyName, key);
                }
                status.Text = "Licensed to " + Licensee(key) + ".";
            };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };
            panel.Controls.AddRange(new Control[] { new Label { Text = "pelreria Visual Installer " + Defines.ProductVersion, AutoSize = true }, status, new Label { Text = "Licence key:", AutoSize = true }, keyBox, activate, close });
            // Activate has no DialogResult, so only Close, Escape or the window's close box end
            // ShowDialog.
            using (var form = new Form { Text = "pelreria Visual Installer", Width = 450, Height = 220, CancelButton = close })
            {
                form.Controls.Add(panel);
                form.ShowDialog();
            }
        }

        private static string StoredKey()
        {
            using (var registryKey = Registry.CurrentUser.OpenSubKey(Defines.BaseUserRegistryPath))
            {
                // A missing key and a value that is not a string both read as no key.
                return registryKey == null ? null : registryKey.GetValue(LicenseKeyName) as string;
            }
        }

        /// <summary>
        /// Returns the licensee whose signature the key holds, or null when it does not verify.
        /// </summary>
        private static string Licensee(string key)
        {
            // The last colon splits the key, so a licensee name may hold colons: "A:B:sig" gives
            // licensee "A:B". A key with no colon, or a null key, gives null.
            var separator = key == null ? -1 : key.LastIndexOf(':');
            if (separator < 0)
            {
                return null;
            }
            var licensee = key.Substring(0, separator);
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKey);
                    // The licensee's UTF-8 bytes are checked against the Base64-decoded signature
                    // with SHA-256.
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(licensee), "SHA256", Convert.FromBase64String(key.Substring(separator + 1))) ? licensee : null;
                }
            }
            catch (FormatException)
            {
                // Text after the colon that is not valid Base64 reads as unlicensed.
                return null;
            }
        }
    }
}
