// SHServiceManager's jobs, in the installation's AppDomain (SHServiceManager.exe.config, and the
// service control stand-in on MONO_PATH).
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using SHServiceManager;
using Xunit;
using ZALNEZA.TELNORIA.Util;

namespace TelnoriaTests
{
    /// <summary>
    /// Drives the service manager's forms inside the installation: each scenario is a public static
    /// method that a fact hands to Installation.Run by name. Open shows the main window, clears
    /// Ui.Messages and starts watching, so only message boxes raised during the scenario are seen.
    /// Click, Harness.Field and Harness.Invoke reach private controls and handlers by name. Modal
    /// dialogs are answered by Ui.Expect handlers registered before the action that opens them.
    /// Scenarios that edit listener.cfg save its text first and write it back in finally, where the
    /// main window is also disposed, so the next scenario starts from the installed files.
    /// </summary>
    public class ManagerTests
    {
        /// <summary>
        /// DoEvents lets the work queued by showing the window run before the message list is
        /// cleared, so anything reported while opening is not counted.
        /// </summary>
        private static frmMain Open()
        {
            frmMain main = new frmMain();
            main.WindowState = FormWindowState.Normal;
            main.Show();
            Application.DoEvents();
            Ui.Messages.Clear();
            Ui.Watch();
            return main;
        }

        private static void Run(string body)
        {
            Installation.Run(typeof(ManagerTests), body);
        }

        /// <summary>
        /// Menu items and buttons each have their own PerformClick, hence the type test; any other
        /// control fails the cast. DoEvents then runs what the click queued before the caller
        /// asserts.
        /// </summary>
        private static void Click(object owner, string name)
        {
            object control = Harness.Field<object>(owner, name);
            if (control is MenuItem)
                ((MenuItem)control).PerformClick();
            else
                ((Button)control).PerformClick();
            Application.DoEvents();
        }

        public static object StartAndStop()
        {
            frmMain main = Open();
            try
            {
                // Running means both the status text and the tray icon show started; the icon is
                // compared by reference with the form's own started icon.
                Func<bool> running = () => Harness.Field<StatusBarPanel>(main, "staPanel1").Text == "En cours d'execution..."
                    && Harness.Field<NotifyIcon>(main, "notifyIconSGAS").Icon == Harness.Field<Icon>(main, "m_iconStatusStarted");
                Click(main, "cmdStart");
                Assert.True(running());
                // While running, the port box shows 2575, the address and last-start boxes are
                // filled, and the configuration menu is disabled.
                Assert.Equal("2575", Harness.Field<TextBox>(main, "txtPort").Text);
                Assert.NotEqual("", Harness.Field<TextBox>(main, "txtIP").Text);
                Assert.NotEqual("inconnu", Harness.Field<TextBox>(main, "txtLastStart").Text);
                Assert.False(Harness.Field<MenuItem>(main, "mnuConfig").Enabled);
                // Sending before the port accepts connections would fail, so the test waits;
                // MSA|AA in the reply is the HL7 accept acknowledgement.
                Harness.WaitFor(Harness.PortOpen);
                Assert.Contains("\rMSA|AA|", Harness.Send(Harness.Adt("A05", Harness.Unique("SVC"), "R1")));

                // Stopping from the file menu closes the port; the tray menu then starts and stops
                // the service again.
                Click(main, "mnuFileStop");
                Assert.False(running());
                Assert.False(Harness.PortOpen());
                Click(main, "mnuStart");
                Assert.True(running());
                Click(main, "mnuStop");
                Assert.Equal("Service stoppé...", Harness.Field<StatusBarPanel>(main, "staPanel1").Text);
                Assert.Equal(Harness.Field<Icon>(main, "m_iconStatusStopped"), Harness.Field<NotifyIcon>(main, "notifyIconSGAS").Icon);
                // The tray's stop item on a stopped service says so.
                Click(main, "mnuStop");
                Assert.Contains("n'est pas démarré", Ui.Messages.Single());

                // Started and stopped elsewhere: the window shows it when it is activated.
                ServiceController elsewhere = new ServiceController { ServiceName = "Service TELNORIA Relais" };
                // The service is driven by a separate ServiceController, and the form is checked
                // only after frmMain_Activated is invoked. WaitForStatus throws if the status
                // isn't reached within a minute.
                elsewhere.Start();
                elsewhere.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                Harness.Invoke(main, "frmMain_Activated");
                Assert.True(running());
                elsewhere.Stop();
                elsewhere.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                Harness.Invoke(main, "frmMain_Activated");
                Assert.False(running());
            }
            finally
            {
                main.Dispose();
            }
            return null;
        }

        [Fact]
        public void TheServiceStartsAndStopsFromTheButtonsTheFileMenuAndTheTrayMenu()
        {
            Run("StartAndStop");
        }

        /// <summary>
        /// The handler for the main form is registered before the private static Main runs with no
        /// arguments. It records whether the two configuration menus are visible, then clicks the
        /// close menu. Invoke returns only after Main does, so the handler itself must end the
        /// manager.
        /// </summary>
        public static object StartAndClose()
        {
            bool[] visible = null;
            Ui.Expect("frmMain", main =>
            {
                visible = new[] { Harness.Field<MenuItem>(main, "mnuConfig").Visible, Harness.Field<MenuItem>(main, "mnuUserConfig").Visible };
                Harness.Field<MenuItem>(main, "mnuFermerGestionnaire").PerformClick();
            });
            typeof(frmMain).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new string[0] });
            Assert.Equal(new[] { false, true }, visible);
            return null;
        }

        [Fact]
        public void WithoutTheAdminArgumentOnlyTheApplicationConfigurationShowsAndTheCloseMenuEndsIt()
        {
            Run("StartAndClose");
        }

        /// <summary>
        /// Choosing a table in the combo box rebinds the grid. Its source may be the DataSet or one
        /// of its tables, and the owning DataSet is returned either way, so edits made to it reach
        /// the form.
        /// </summary>
        private static DataSet Grid(Form form, string table)
        {
            ComboBox tables = Harness.Field<ComboBox>(form, "selTables");
            tables.SelectedIndex = tables.Items.IndexOf(table);
            object source = Harness.Field<DataGrid>(form, "dataGrid1").DataSource;
            return source as DataSet ?? ((DataTable)source).DataSet;
        }

        public static object ServerConfiguration()
        {
            string listener = Installation.Config("listener.cfg");
            string saved = File.ReadAllText(listener);
            frmMain main = Open();
            try
            {
                Ui.Expect("frmConfig", form =>
                {
                    // Edits go into the bound data rather than the grid cells. The first OK, with
                    // a component name the dictionary lacks, raises the only message and leaves
                    // the form open. The second, valid OK also changes the port.
                    DataSet settings = Grid(form, "Configuration_Par_Version");
                    settings.Tables["Configuration_Par_Version"].Rows[0]["Composante"] = "PipeInconnue";
                    Click(form, "cmdOk");
                    settings.Tables["Configuration_Par_Version"].Rows[0]["Composante"] = "PipeProcessor";
                    settings.Tables["Configuration_Principale"].Rows[0]["Port"] = "2580";
                    Click(form, "cmdOk");
                });
                Harness.Invoke(main, "mnuConfigServeur_Click");

                Assert.Contains("Valeur Invalide", Ui.Messages.Single());
                Assert.Contains("<Port>2580</Port>", File.ReadAllText(listener));
                Assert.Contains("<Composante>PipeProcessor</Composante>", File.ReadAllText(listener));
            }
            finally
            {
                main.Dispose();
                File.WriteAllText(listener, saved);
            }
            return null;
        }

        [Fact]
        public void TheServerConfigurationIsSavedOnlyWithComponentsTheDictionaryHolds()
        {
            Run("ServerConfiguration");
        }

        public static object ObjectsConfiguration()
        {
            // The thread culture captured here is put back in finally, whatever the opened forms
            // set it to.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            frmMain main = Open();
            try
            {
                Ui.Expect("frmConfig", form =>
                {
                    DataTable components = Grid(form, "Configuration_Composante").Tables[0];
                    components.Select("NomLogique = 'PipeAck'")[0]["Description"] = "Accusé de réception";
                    Click(form, "cmdOk");
                });
                Harness.Invoke(main, "mnuAvanceObjets_Click");
                Assert.Contains("<Description>Accusé de réception</Description>", File.ReadAllText(Installation.Config("dictionary.cfg")));

                // Configurations avancées: one item per component; Webservice edits the exclusion
                // dates that the confirmation service keeps.
                MenuItem[] advanced = Harness.Field<MenuItem>(main, "mnuConfigAvance").MenuItems.Cast<MenuItem>().ToArray();
                Assert.Equal(new[] { "Serveur", "PipeProcessor", "PipeValidation", "PipeNam", "PipeAck", "Webservice" }, advanced.Select(item => item.Text));
                // Pass 0 adds a two-day range from start, points the save at an unreachable
                // address so it fails, then restores the address and saves. Pass 1 reopens the
                // form and finds the saved range. The store's DateExclusion row for this user
                // confirms it.
                DateTime start = new DateTime(2026, 12, 24, 8, 0, 0);
                for (int pass = 0; pass < 2; pass++)
                {
                    advanced.Last().PerformClick();
                    // The item's click returns with the form open, and Last picks the most
                    // recently opened settings form.
                    Form form = Application.OpenForms.OfType<frmConfig>().Last();
                    DataTable dates = Grid(form, "Configuration des dates d'exception du téléchargement des message de confirmations").Tables["Table"];
                    if (pass == 0)
                    {
                        dates.Rows.Add(start, start.AddDays(2));
                        // When the service can't save them, the form stays open with the dates.
                        DataRow settings = Harness.Field<ConfigHelper>(form, "configHelper").getFileConfigObject().Setting.Tables["Configuration_MessageConfirmation"].Rows[0];
                        // The address is changed only in the form's loaded settings, not in the
                        // file, so only this save goes to port 1 on localhost.
                        string url = (string)settings["WebServiceURL"];
                        settings["WebServiceURL"] = "http://localhost:1/HL7MessageConfirmation.asmx";
                        Click(form, "cmdOk");
                        Assert.Contains("n'ont pas été sauvegardées", Ui.Messages.Single());
                        Assert.True(form.Visible);
                        settings["WebServiceURL"] = url;
                    }
                    else
                        Assert.Contains(dates.Rows.Cast<DataRow>(), row => (DateTime)row["DateDebut"] == start);
                    Click(form, "cmdOk");
                }
                Assert.Contains(Harness.Store("DateExclusion").Rows.Cast<DataRow>(), row => (string)row["UserName"] == Harness.User && DateTime.Parse((string)row["DateDebut"]) == start);
            }
            finally
            {
                main.Dispose();
                Thread.CurrentThread.CurrentCulture = culture;
            }
            return null;
        }

        [Fact]
        public void TheObjectsConfigurationIsSavedAndEachComponentOpensItsOwnSettings()
        {
            Run("ObjectsConfiguration");
        }

        public static object ApplicationConfiguration()
        {
            string listener = Installation.Config("listener.cfg");
            string saved = File.ReadAllText(listener);
            frmMain main = Open();
            try
            {
                const string connection = "Data Source=localhost,14330;Initial Catalog=TELNORIA";
                // Two prompt handlers are queued, one for each prompt the scenario raises; the
                // connection answered last is the one expected in both database configuration
                // files.
                foreach (string answer in new[] { "Data Source=autre;Initial Catalog=TELNORIA", connection })
                    Ui.Expect("Form", prompt =>
                    {
                        prompt.Controls.OfType<TextBox>().Single().Text = answer;
                        prompt.Controls.OfType<Button>().Single().PerformClick();
                    });
                Harness.Invoke(main, "mnuUserConfigApp_Click");
                frmUserConfig form = Application.OpenForms.OfType<frmUserConfig>().Single();
                // The connection changed with its button is saved too.
                Click(form, "cmdChangeCon");
                // Port 0 is refused with the only message of the scenario; 2590 is then accepted
                // and written to listener.cfg.
                Harness.Field<TextBox>(form, "txtPort").Text = "0";
                Click(form, "cmdConfirm");
                Harness.Field<TextBox>(form, "txtPort").Text = "2590";
                Click(form, "cmdConfirm");

                Assert.Equal(new[] { "Port invalide" }, Ui.Messages);
                Assert.Contains("<Chaine_Connection>" + connection + "</Chaine_Connection>", File.ReadAllText(Installation.Config("pipedatabase.cfg")));
                Assert.Contains("<Chaine_Connection>" + connection + "</Chaine_Connection>", File.ReadAllText(Installation.Config("pipeTableValidation.cfg")));
                Assert.Contains("<Port>2590</Port>", File.ReadAllText(listener));
            }
            finally
            {
                main.Dispose();
                File.WriteAllText(listener, saved);
            }
            return null;
        }

        [Fact]
        public void TheApplicationConfigurationSavesTheConnectionAndThePort()
        {
            Run("ApplicationConfiguration");
        }

        /// <summary>
        /// Opens the certificate or database access form through its menu handler, reads the value
        /// and password it loaded, stores the new ones and returns the loaded pair. Each call
        /// therefore shows what the previous call stored, and the later calls in SecurityForms put
        /// the original values back.
        /// </summary>
        private static string[] Registered(string form, string value, string password)
        {
            frmMain main = Open();
            try
            {
                Harness.Invoke(main, "mnuConfig" + (form == "frmCertificat" ? "Certificat" : "AccessDBSIMASS") + "_Click");
                Form shown = Application.OpenForms.Cast<Form>().Single(f => f.GetType().Name == form);
                string[] loaded = { Harness.Field<TextBox>(shown, "txtValue").Text, Harness.Field<TextBox>(shown, "txtPassword").Text };
                Harness.Field<TextBox>(shown, "txtValue").Text = value;
                Harness.Field<TextBox>(shown, "txtPassword").Text = password;
                Click(shown, "cmdConfirm");
                return loaded;
            }
            finally
            {
                main.Dispose();
            }
        }

        public static object SecurityForms()
        {
            string certificate = Harness.Bin + "certificat.pfx";
            Assert.Equal(new[] { Harness.User, "nipigon" }, Registered("frmAccessDBSIMASS", Harness.User, "nouveau"));
            Assert.Equal(new[] { certificate, "certpwd" }, Registered("frmCertificat", "/tmp/client.pfx", "autre"));
            // The certificate form's result is read from the registry directly; its password
            // decrypts with the same key that InstallerTests.Registered uses.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LANRITIA\TELNORIA\CERTIFICAT");
            Assert.Equal("/tmp/client.pfx", key.GetValue("CERTIFICAT_Store"));
            Assert.Equal("autre", CrypthographyHelper.DecryptString((string)key.GetValue("CERTIFICAT_Password"), "<certificate-passphrase>"));
            Assert.Equal(new[] { Harness.User, "nouveau" }, Registered("frmAccessDBSIMASS", Harness.User, "nipigon"));
            Registered("frmCertificat", certificate, "certpwd");

            frmMain main = Open();
            string[] about = null;
            // The about dialog's labels are captured in the handler, which closes the dialog so
            // the menu handler returns.
            Ui.Expect("frmAPropos", form =>
            {
                about = form.Controls.OfType<Label>().Select(label => label.Text).ToArray();
                form.Close();
            });
            Harness.Invoke(main, "mnuAideAPropos_Click");
            main.Dispose();
            Assert.Equal(new[] { "Version 7.4.0", "TELNORIA Relais" }, about);
            return null;
        }

        [Fact]
        public void TheDatabaseSecurityCertificateAndAboutFormsShowAndStoreTheirValues()
        {
            Run("SecurityForms");
        }

        public static object Download(string controlId)
        {
            frmMain main = Open();
            try
            {
                // The only message must be the success report, and the viewer index must list the
                // control id passed in.
                Click(main, "btn_downloadMessageConfirmation");
                Assert.Equal(new[] { "Téléchargement des messages de confirmation terminé avec succès." }, Ui.Messages);
                Assert.Contains("<MCID>" + controlId + "</MCID>", File.ReadAllText(Harness.Bin + "ConfirmationViewer/index.xml"));
            }
            finally
            {
                main.Dispose();
            }
            return null;
        }

        [Fact]
        public void TheDownloadButtonDownloadsTheConfirmationsAndReportsSuccess()
        {
            // The message is sent from the test first, so a confirmation exists for its control
            // id, which the scenario then looks for.
            string id = Harness.Unique("BTN");
            Harness.Example(Harness.Adt("A05", id, Harness.Unique("R")), "CreationDemandeService");

            Installation.Run(typeof(ManagerTests), "Download", id);
        }
    }
}
