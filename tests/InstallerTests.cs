// The installer action: install into a folder, and uninstall.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Xunit;
using ZALNEZA.TELNORIA.Relais.Requirements;
using ZALNEZA.TELNORIA.Util;

namespace TelnoriaTests
{
    /// <summary>
    /// Runs the product's install and uninstall actions inside the installation and reads back what
    /// they stored. Install answers the web-service dialog from Installation.Answers, runs the
    /// install action with a new state table and flushes the three settings keys. Uninstall hands
    /// that same table to the uninstall action. The table lives in a static field, so Install must
    /// have run first where Uninstall runs. Registered returns the stored settings with both
    /// passwords decrypted, or null once the product key is gone. The facts reach these methods
    /// through Installation.Installer and compare the patched configuration files and registry
    /// values with the expected ones.
    /// </summary>
    public class InstallerTests
    {
        private static Hashtable s_state;

        /// <summary>In the installation: the install action, its dialog answered.</summary>
        public static object Install()
        {
            // The handler is registered before the install starts, so it is waiting when the
            // dialog opens. The i-th text box gets the i-th prepared answer, and a null answer
            // keeps the box's default text. Setting DialogResult to OK closes the dialog as
            // accepted.
            Ui.Expect("WebServiceConfig", form =>
            {
                TextBox[] answers = form.Controls.OfType<TextBox>().ToArray();
                for (int i = 0; i < answers.Length; i++)
                    if (Installation.Answers[i] != null)
                        answers[i].Text = Installation.Answers[i];
                form.DialogResult = DialogResult.OK;
            });
            s_state = new Hashtable();
            new RelaisInstallerActions().Install(s_state);
            // Mono writes registry values to disk a few seconds later; the service needs them now.
            foreach (string key in new[] { "DBSIMASS", "CERTIFICAT", "VERSION" })
                Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LANRITIA\TELNORIA\" + key).Flush();
            return null;
        }

        /// <summary>In the installation: the registry values, read where they were written.</summary>
        public static string[] Registered()
        {
            // A missing product key gives null, which is how the uninstall fact sees the tree
            // removed; once the key exists, its three subkeys are read without null checks.
            RegistryKey telnoria = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LANRITIA\TELNORIA");
            if (telnoria == null)
                return null;
            RegistryKey database = telnoria.OpenSubKey("DBSIMASS"), certificate = telnoria.OpenSubKey("CERTIFICAT");
            // The order matches the expectation in the install fact: user name, database password,
            // certificate store, certificate password, version.
            return new[]
            {
                (string)database.GetValue("DBSIMASS_UserName"),
                CrypthographyHelper.DecryptString((string)database.GetValue("DBSIMASS_Password"), "ENCRYPTION_KEY_PLACEHOLDER"),
                (string)certificate.GetValue("CERTIFICAT_Store"),
                // The confirmation manager decrypts the certificate password with this key.
                CrypthographyHelper.DecryptString((string)certificate.GetValue("CERTIFICAT_Password"), "<certificate-passphrase>"),
                (string)telnoria.OpenSubKey("VERSION").GetValue("RelaisVersion"),
            };
        }

        /// <summary>In the installation: the uninstall action; whether another product's key under the vendor key stays.</summary>
        public static bool Uninstall()
        {
            // A sibling key under the vendor key is created first, so the uninstall can be seen
            // removing only the product's own subtree. When the sibling survives it is deleted
            // again, so later runs start without it.
            using (RegistryKey other = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LANRITIA\AUTRE"))
                other.SetValue("Version", "1.0");
            new RelaisInstallerActions().Uninstall(s_state);
            bool kept = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LANRITIA\AUTRE") != null;
            if (kept)
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\LANRITIA\AUTRE");
            return kept;
        }

        private static string Value(string file, string xpath)
        {
            XmlDocument document = new XmlDocument();
            document.Load(Installation.Dir + file);
            return document.SelectSingleNode(xpath).InnerText;
        }

        [Fact]
        public void InstallPatchesTheConfigurationToTheFolderAndStoresTheSettings()
        {
            // Expected values use the folder without its trailing slash, followed by
            // backslash-joined parts, as the patched files hold them; with Dir /srv/app/, the
            // first becomes /srv/app\SHProcessor.dll.
            string root = Installation.Dir.TrimEnd('/');

            Assert.Equal(root + "\\SHProcessor.dll", Value("config/dictionary.cfg", "//Configuration_Composante[NomLogique='PipeProcessor']/Assembly"));
            Assert.Equal(root + "/config\\PipeAck.cfg", Value("config/dictionary.cfg", "//Configuration_Composante[NomLogique='PipeAck']/Emplacement_config"));
            Assert.Equal(root + "/pcf\\HL7v231.pcf", Value("config/listener.cfg", "//Configuration_Principale/Fichier_PCF"));
            Assert.Equal(root + "\\SHServer.dll", Value("SHServiceManager.exe.config", "//add[@key='configListenerAssembly']/@value"));
            Assert.Equal(root + "/config\\listener.cfg", Value("SHService.exe.config", "//add[@key='configListenerConfig']/@value"));
            Assert.Equal(Installation.Answers[0], Value("config/PipeWebService.cfg", "//Configuration_Principale/WebServiceURL"));
            Assert.Equal(Installation.Answers[1], Value("config/PipeWebService.cfg", "//Configuration_MessageConfirmation/WebServiceURL"));
            Assert.Equal(root + "/ConfirmationViewer\\", Value("config/PipeWebService.cfg", "//Message_Root"));

            Assert.Equal(new[] { Harness.User, "nipigon", root + "/certificat.pfx", "certpwd", "7.4.0" },
                         Installation.Installer.Call<string[]>(typeof(InstallerTests), "Registered"));
            Assert.True(EventLog.SourceExists("Listener-TELNORIARelais"));
        }

        [Fact]
        public void UninstallRemovesTheProductsRegistryTreeOnly()
        {
            Installation installation = Installation.Installer;

            // The sibling key must survive, and Registered must find no product key afterwards.
            Assert.True(installation.Call<bool>(typeof(InstallerTests), "Uninstall"));
            Assert.Null(installation.Call<string[]>(typeof(InstallerTests), "Registered"));

            // Installed again, for the other tests.
            installation.Call<object>(typeof(InstallerTests), "Install");
            Assert.NotNull(installation.Call<string[]>(typeof(InstallerTests), "Registered"));
        }
    }
}
