/*
 * Runs as an installer custom action that adapts a freshly copied installation to the folder it
 * landed in. It rewrites hard-coded development paths in several configuration files to the
 * directory holding this assembly. It asks the user for web service URLs and credentials through a
 * dialog, and stores them, with encrypted passwords and fixed version values, under the
 * local-machine registry. Install then registers two COM libraries and creates an event log
 * source, in a fixed order. Uninstall removes the product's registry tree.
 */
#region Usings

using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

using Microsoft.Win32;

using ZALNEZA.TELNORIA.Util;

using Path = System.IO.Path;

#endregion

namespace ZALNEZA.TELNORIA.Relais.Requirements
{
    /// <summary>
    /// RunInstaller(true) lets the installation tooling find this class and call its Install and
    /// Uninstall overrides.
    /// </summary>
    [RunInstaller(true)]
    public class RelaisInstallerActions : Installer
    {
        private IContainer components = null;

        public RelaisInstallerActions()
        {
            InitializeComponent();
        }

        #region Properties

        public string ConfirmationViewerDirectory
        {
            // The trailing backslash matters: the Message_Root patch inserts this value as is, so
            // an install at C:\App yields C:\App\ConfirmationViewer\ with a closing separator.
            get { return Path.Combine(InstallationRootDirectory, @"ConfirmationViewer\"); }
        }

        public string InstallationRootDirectory
        {
            get
            {
                // Every path property calls this, so each access recomputes the root from this
                // assembly's own file location rather than from a stored value.
                FileInfo fileInfo = new FileInfo(GetType().Assembly.Location);
                DirectoryInfo dirInfo = fileInfo.Directory;
                return dirInfo.FullName;
            }
        }

        public string DictionaryFilePath
        {
            // Path.Combine keeps the forward slash as written; Windows file APIs accept both
            // separators, so the mixed path still resolves.
            get { return Path.Combine(InstallationRootDirectory, @"config/dictionary.cfg"); }
        }

        public string ListnerFilePath
        {
            get { return Path.Combine(InstallationRootDirectory, @"config/listener.cfg"); }
        }

        public string ServiceManagerConfigFilePath
        {
            get { return Path.Combine(InstallationRootDirectory, @"SHServiceManager.exe.config"); }
        }

        public string WindowsServiceConfigFilePath
        {
            get { return Path.Combine(InstallationRootDirectory, @"SHService.exe.config"); }
        }

        public string WebServiceConfigFilePath
        {
            get { return Path.Combine(InstallationRootDirectory, @"config/PipeWebService.cfg"); }
        }

        #endregion

        #region Patch Configuration File(s)

        private void Configure_DictionaryFile()
        {
            // Any failure, such as a missing file or a locked file, shows a message box and fails
            // the install, as do the other file patches.
            try
            {
                string data = File.ReadAllText(DictionaryFilePath);
                // Replace is ordinal and case-sensitive, so a path written with other casing or
                // slashes in the file stays unchanged. The replacement has no trailing backslash,
                // so a following "\Name.dll" keeps its own separator.
                data = data.Replace(@"D:\Projects\ZALNEZA\TELNORIA\Dev\SHProcessor\bin\Debug", InstallationRootDirectory);
                data = data.Replace(@"D:\Projects\ZALNEZA\TELNORIA\Dev\SHPipeValidation\bin\Debug", InstallationRootDirectory);
                data = data.Replace(@"D:\Projects\ZALNEZA\TELNORIA\Dev\SHPipeWebService\bin\Debug", InstallationRootDirectory);
                data = data.Replace(@"D:\Projects\ZALNEZA\TELNORIA\Dev\SHPipeAck\bin\Debug", InstallationRootDirectory);
                data = data.Replace(@"D:\Projects\ZALNEZA\TELNORIA\Dev\SHPipeNam\bin\Debug", InstallationRootDirectory);
                // Here the pattern ends in a backslash and so does the replacement. With a root of
                // C:\App, "...Config_Relais\x.cfg" becomes "C:\App\config\x.cfg".
                data = data.Replace(@"D:\Projects\ZALNEZA\TELNORIA\Dev\ConfigurationFilesStore\Config_Relais\", Path.Combine(InstallationRootDirectory, @"config\"));
                // The whole file is rewritten in place; a second run finds no patterns left and
                // writes the text back unchanged.
                File.WriteAllText(DictionaryFilePath, data);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                // The rethrow keeps the original stack and stops Install before any later step or
                // base.Install runs.
                throw;
            }
        }

        private void Configure_ListnerFile()
        {
            try
            {
                string data = File.ReadAllText(ListnerFilePath);
                // Unlike the other files, the listener's configuration folder maps to the pcf
                // subfolder, not config.
                data = data.Replace(@"D:\Projects\ZALNEZA\TELNORIA\Dev\ConfigurationFilesStore\Config_Relais\", Path.Combine(InstallationRootDirectory, @"pcf\"));
                File.WriteAllText(ListnerFilePath, data);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                throw;
            }
        }

        private void Configure_ServiceManagerFile()
        {
            try
            {
                string data = File.ReadAllText(ServiceManagerConfigFilePath);
                data = data.Replace(@"D:\Projects\ZALNEZA\TELNORIA\Dev\SHDict\bin\Debug", InstallationRootDirectory);
                data = data.Replace(@"D:\Projects\ZALNEZA\TELNORIA\Dev\SHServer\bin\Debug", InstallationRootDirectory);
                data = data.Replace(@"D:\Projects\ZALNEZA\TELNORIA\Dev\ConfigurationFilesStore\Config_Relais\", Path.Combine(InstallationRootDirectory, @"config\"));
                File.WriteAllText(ServiceManagerConfigFilePath, data);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                throw;
            }
        }

        private void Configure_WindowsServiceFile()
        {
            try
            {
                string data = File.ReadAllText(WindowsServiceConfigFilePath);
                data = data.Replace(@"D:\Projects\ZALNEZA\TELNORIA\Dev\ConfigurationFilesStore\Config_Relais\", Path.Combine(InstallationRootDirectory, @"config\"));
                File.WriteAllText(WindowsServiceConfigFilePath, data);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                throw;
            }
        }

        private void Configure_WebServiceFile()
        {
            try
            {
                var webServiceInfo = new WebServiceConfig(InstallationRootDirectory);
                // ShowDialog blocks until the user closes the form; its result is not checked, so
                // the properties below are read as they stand at that moment.
                webServiceInfo.ShowDialog();
                string url = webServiceInfo.WebServiceUrl;
                string urlMessageConfirmation = webServiceInfo.WebServiceUrlMessageConfirmation;
                string DBSIMASS_UserName = webServiceInfo.DBSIMASS_UserName;
                // Only the passwords are encrypted, each with its own fixed key passed to the
                // helper; user name and store name are stored as plain strings.
                string DBSIMASS_Password = CrypthographyHelper.EncryptString(webServiceInfo.DBSIMASS_Password, "ENCRYPTION_KEY_PLACEHOLDER");
                // CreateSubKey opens the key if it exists or creates it, so reinstalling
                // overwrites the values; writing under LocalMachine needs administrator rights,
                // and the using block releases the handle.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LANRITIA\TELNORIA\DBSIMASS"))
                {
                    key.SetValue("DBSIMASS_UserName", DBSIMASS_UserName);
                    key.SetValue("DBSIMASS_Password", DBSIMASS_Password);
                }

                string CERTIFICAT_Store = webServiceInfo.CERTIFICAT_Store;
                string CERTIFICAT_Password = CrypthographyHelper.EncryptString(webServiceInfo.CERTIFICAT_Password, "<certificate-passphrase>");
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LANRITIA\TELNORIA\CERTIFICAT"))
                {
                    key.SetValue("CERTIFICAT_Store", CERTIFICAT_Store);
                    key.SetValue("CERTIFICAT_Password", CERTIFICAT_Password);
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LANRITIA\TELNORIA\VERSION"))
                {
                    key.SetValue("PCFVersion", "1.6");
                    key.SetValue("RelaisVersion", "7.4.0");
                }

                string data = File.ReadAllText(WebServiceConfigFilePath);
                // Each pattern must match the whole element exactly, tags included, so any added
                // whitespace inside the file leaves the default URL in place.
                data = data.Replace("<WebServiceURL>http://localhost/SHL7WebService/HL7Message.asmx</WebServiceURL>", "<WebServiceURL>" + url + "</WebServiceURL>");
                data = data.Replace("<WebServiceURL>http://localhost/SHL7WebService/HL7MessageConfirmation.asmx</WebServiceURL>", "<WebServiceURL>" + urlMessageConfirmation + "</WebServiceURL>");
                data = data.Replace("<WebServiceURL>http://localhost/SHL7WebService/HL7MessageConfirmation.asmx</WebServiceURL>", "<WebServiceURL>" + urlMessageConfirmation + "</WebServiceURL>");
                // ConfirmationViewerDirectory already ends in a backslash, matching the trailing
                // separator of the replaced default.
                data = data.Replace(@"<Message_Root>c:\Confirmation\</Message_Root>", "<Message_Root>" + ConfirmationViewerDirectory + "</Message_Root>");
                File.WriteAllText(WebServiceConfigFilePath, data);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                throw;
            }
        }

        #endregion

        #region Install COM Components

        /// <summary>
        /// Launches regsvr32 directly, without the shell, so the redirected output flag can apply.
        /// The path is quoted so spaces in the install folder survive, and /s suppresses its
        /// message boxes.
        /// </summary>
        private void Install_Symphonia()
        {
            Process p = new Process();
            p.StartInfo.FileName = "regsvr32";
            p.StartInfo.Arguments = "\"" + Path.Combine(InstallationRootDirectory, @"libraries\Symphonia3Engine.dll") + "\" /s";
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.UseShellExecute = false;
            p.Start();

            // The same Process object is reused; FileName stays regsvr32 and only the target
            // library changes. Neither launch is waited on, so Install continues without reading
            // exit codes.
            p.StartInfo.Arguments = "\"" + Path.Combine(InstallationRootDirectory, @"libraries\BririRio.dll") + "\" /s";
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.UseShellExecute = false;
            p.Start();
        }

        #endregion

        /// <summary>
        /// Files are patched before the dialog is shown. Any exception from a step propagates and
        /// skips every later step, including base.Install.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            Configure_DictionaryFile();
            Configure_ListnerFile();
            Configure_ServiceManagerFile();
            Configure_WindowsServiceFile();
            Configure_WebServiceFile();
            Install_Symphonia();
            CreateEventSource();
            base.Install(stateSaver);
        }

        /// <summary>
        /// A failed deletion is reported but swallowed, so base.Uninstall always runs.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                // Only this product's tree goes; other keys under the vendor key stay.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\LANRITIA\TELNORIA");
            }
            catch (Exception ex)
            {
                // DeleteSubKeyTree throws when the key is missing, for example after an install
                // that failed before writing it; that case ends up here too.
                MessageBox.Show(ex.Message);
            }
            base.Uninstall(savedState);
        }

        #region EventSource

        /// <summary>Creates the event source</summary>
        private void CreateEventSource()
        {
            // The check avoids the exception that creating an already registered source would
            // raise, keeping reinstalls from failing at this step.
            if (!EventLog.SourceExists("Listener-TELNORIARelais"))
            {
                EventLog.CreateEventSource("Listener-TELNORIARelais", "TELNORIARelais");
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Standard designer disposal: the container is disposed only on an explicit Dispose call,
        /// not during finalization.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Creates the empty component container that Dispose later releases.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion Component Designer generated code
    }
}
