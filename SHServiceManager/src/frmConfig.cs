/*
 * Edits one settings object through a grid: the combo box lists each table of the helper's
 * settings, plus an extra entry for confirmation-message exception dates when the helper enables
 * it, and picking an entry rebinds the grid. setConfigHelper must be called before the form loads,
 * because every load, bind and save step reads the helper. Closing saves unless Annuler was
 * pressed, and the selected entry picks one path: exception dates go to the web service through
 * the shared manager singleton, or the settings file is persisted and the singleton reconfigured,
 * or only the file is persisted. A failed save cancels the close and shows the error.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using ZALNEZA.TELNORIA.Setting;
using ZALNEZA.TELNORIA.Util;
using System.ServiceProcess;
using ZALNEZA.TELNORIA.Pipeline;
using SHL7MessageConfirmationMessageManagement;
using System.Data;

namespace SHServiceManager
{
	/// <summary>
	/// Description résumée de Form2.
	/// </summary>
    public class frmConfig : System.Windows.Forms.Form
    {
        private System.Windows.Forms.DataGrid dataGrid1;
        private System.Windows.Forms.Button cmdOk;
        private System.Windows.Forms.Button cmdCancel;
        private System.Windows.Forms.ComboBox selTables;
        private System.Windows.Forms.Button cmdShowClass;
        /// <summary>
        /// Must be assigned by the caller before a close with Configuration_MessageConfirmation
        /// selected, since that save reads its status.
        /// </summary>
        public System.ServiceProcess.ServiceController serController;
        /// <summary>
        /// Starts true, so closing through the title bar saves too; only Annuler clears it.
        /// </summary>
        private bool m_blnSave = true;

        /// <summary>
        /// Serves both as the label of the extra combo entry and as the key
        /// isConfigExceptionMessagesConfSelected compares against.
        /// </summary>
        string m_strConfigExceptionMessagesConf = "Configuration des dates d'exception du téléchargement des message de confirmations";

        /// <summary>
        /// Variable nécessaire du concepteur.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Stays null until setConfigHelper is called; nothing here checks for null.
        /// </summary>
        ConfigHelper configHelper = null;

        public frmConfig()
        {
            //
            // Requis pour la prise en charge du concepteur Windows Forms
            //
            InitializeComponent();
        }

        /// <summary>
        /// Nettoyage des ressources utilisées.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur Windows Form
        /// <summary>
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(SHServiceManager.frmConfig));
            this.dataGrid1 = new System.Windows.Forms.DataGrid();
            this.cmdOk = new System.Windows.Forms.Button();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.selTables = new System.Windows.Forms.ComboBox();
            this.cmdShowClass = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.dataGrid1)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGrid1
            // 
            this.dataGrid1.AllowNavigation = false;
            this.dataGrid1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.dataGrid1.DataMember = "";
            this.dataGrid1.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGrid1.Location = new System.Drawing.Point(8, 32);
            this.dataGrid1.Name = "dataGrid1";
            this.dataGrid1.Size = new System.Drawing.Size(576, 232);
            this.dataGrid1.TabIndex = 0;
            // 
            // cmdOk
            // 
            this.cmdOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cmdOk.Location = new System.Drawing.Point(432, 272);
            this.cmdOk.Name = "cmdOk";
            this.cmdOk.TabIndex = 1;
            this.cmdOk.Text = "Ok";
            this.cmdOk.Click += new System.EventHandler(this.cmdOk_Click);
            // 
            // cmdCancel
            // 
            this.cmdCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cmdCancel.Location = new System.Drawing.Point(512, 272);
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.TabIndex = 2;
            this.cmdCancel.Text = "Annuler";
            this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
            // 
            // selTables
            // 
            this.selTables.Location = new System.Drawing.Point(8, 8);
            this.selTables.Name = "selTables";
            this.selTables.Size = new System.Drawing.Size(500, 21);
            this.selTables.TabIndex = 3;
            this.selTables.SelectedIndexChanged += new System.EventHandler(this.selTables_SelectedIndexChanged);
            // 
            // cmdShowClass
            // 
            this.cmdShowClass.Location = new System.Drawing.Point(8, 272);
            this.cmdShowClass.Name = "cmdShowClass";
            this.cmdShowClass.Size = new System.Drawing.Size(128, 23);
            this.cmdShowClass.TabIndex = 4;
            this.cmdShowClass.Text = "Classes disponibles";
            this.cmdShowClass.Visible = false;
            this.cmdShowClass.Click += new System.EventHandler(this.cmdShowClass_Click);
            // 
            // frmConfig
            // 
            this.AcceptButton = this.cmdOk;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.cmdCancel;
            this.ClientSize = new System.Drawing.Size(592, 301);
            this.Controls.Add(this.cmdShowClass);
            this.Controls.Add(this.selTables);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.cmdOk);
            this.Controls.Add(this.dataGrid1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmConfig";
            this.Text = "Form2";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.frmConfig_Closing);
            this.Load += new System.EventHandler(this.frmConfig_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dataGrid1)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Assumes the grid is bound to the PipeSettings from setDataGrid's else branch; any other
        /// source makes the cast throw, which the Closing handler turns into a cancelled close.
        /// </summary>
        private void savePrincipalConfiguration()
        {
            getFileConfigObject().Setting = (PipeSettings)dataGrid1.DataSource;
            getFileConfigObject().Setting.AcceptChanges();
            // Every '@' is removed from the stored location before it is used as the file path.
            getFileConfigObject().Setting.Persist(getConfigHelper().StrFileLocation.Replace("@", ""));
        }

        private void saveConfimationsMessages()
        {
            // The file is written first, so a failed write leaves the manager's settings
            // untouched.
            savePrincipalConfiguration();

            // Download is enabled only when the configuration flag is on and the service is not
            // stopped, e.g. a running service with the flag on enables it, a stopped one never
            // does.
            SHL7MessageConfirmationMessageManager.Instance.setDownloadEnable(getConfigHelper().getExceptionsActiveDownload() && serController.Status != ServiceControllerStatus.Stopped);
            SHL7MessageConfirmationMessageManager.Instance.setDownloadIntervalMinutes(getConfigHelper().getExceptionsRefreshRate());
            SHL7MessageConfirmationMessageManager.Instance.WebServiceUrl = getConfigHelper().getExceptionsWebServiceUrl();
            SHL7MessageConfirmationMessageManager.Instance.LogEnabled = getConfigHelper().getExceptionsActiveTrace();
            SHL7MessageConfirmationMessageManager.Instance.MessageRoot = getConfigHelper().getConfirmationRoot();
            SHL7MessageConfirmationMessageManager.Instance.CertificateEnabled = getConfigHelper().getExceptionsEnableCertificate();
        }

        /// <summary>
        /// Runs on every close, whether from Ok, Annuler or the title bar; after the optional
        /// pipeline-processor save, exactly one of three save paths runs, chosen by the selected
        /// combo entry.
        /// </summary>
        private void frmConfig_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (m_blnSave)
            {
                try
                {
                    if (ReflectionHelper.HasInterface((getFileConfigObject()).GetType(), "ZALNEZA.TELNORIA.Pipeline.IPipelineProcessor"))
                    {
                        getConfigHelper().savePipeLineProcessor();
                    }
                    if (isConfigExceptionMessagesConfSelected())
                    {
                        saveExceptionMessages();
                    }
                    else
                    {
                        if (isConfigMessagesConfSelected())
                        {
                            saveConfimationsMessages();
                        }
                        else
                        {
                            savePrincipalConfiguration();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Cancelling keeps the form open with the user's edits, so Ok can be pressed
                    // again.
                    e.Cancel = true;
                    MessageBox.Show("Erreur: " + ex.ToString());
                }
            }
        }

        private void saveExceptionMessages()
        {
            // The source is a DataTable when setDataGrid bound Tables[0] of the web-service
            // DataSet for this entry; when that fetch failed there are no dates to save.
            DataTable dates = dataGrid1.DataSource as DataTable;
            if (dates == null)
                return;
            DataSet message = dates.DataSet;

            SHL7MessageConfirmationMessageManager.Instance.WebServiceUrl = getConfigHelper().getExceptionsWebServiceUrl();
            SHL7MessageConfirmationMessageManager.Instance.Username = getConfigHelper().getUsername();
            SHL7MessageConfirmationMessageManager.Instance.LogEnabled = getConfigHelper().getExceptionsActiveTrace();

            bool blnSaveOk = SHL7MessageConfirmationMessageManager.Instance.setDateExclusionMessageConfirmation(message); 
            // A false result becomes an exception so the Closing handler cancels the close and
            // names the URL that refused the dates.
            if (!blnSaveOk)
                throw new Exception("Les dates d'exception n'ont pas été sauvegardées par le service web " + SHL7MessageConfirmationMessageManager.Instance.WebServiceUrl);

        }

        private bool isConfigExceptionMessagesConfSelected()
        {
            // False when nothing is selected or the helper does not enable the exception
            // configuration, the only case in which Load adds the extra entry.
            if (selTables == null || selTables.SelectedItem == null || !getConfigHelper().isConfigForMessageConfirmationException())
                return false;
            return m_strConfigExceptionMessagesConf.Equals(selTables.SelectedItem.ToString());
        }

        private bool isConfigMessagesConfSelected()
        {
            if (selTables == null || selTables.SelectedItem == null || !getConfigHelper().isConfigForMessageConfirmationException())
                return false;
            // This entry is one of the settings table names listed in Load, not an added one, and
            // it counts only when the helper enables the exception configuration.
            return "Configuration_MessageConfirmation".Equals(selTables.SelectedItem.ToString());
        }

        private void cmdOk_Click(object sender, System.EventArgs e)
        {
            m_blnSave = true;
            Close();
        }

        private void cmdCancel_Click(object sender, System.EventArgs e)
        {
            // Clearing the flag before Close makes the Closing handler skip every save.
            m_blnSave = false;
            Close();
        }

        private void selTables_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            setDataGrid();
        }


        private void cmdShowClass_Click(object sender, System.EventArgs e)
        {

            // The new form gets a helper of its own, so this form keeps its settings file.
            frmConfig form = new frmConfig();
            ConfigHelper formConfigHelper = new ConfigHelper();

            formConfigHelper.StrConfigObjectAssemblyFile = "Listener.dll";
            formConfigHelper.StrConfigObjectName = "ZALNEZA.TELNORIA.Setting.ConfigDictionary";
            formConfigHelper.StrFileLocation = "c:\\CONFIGDICTIONARY.cfg";

            form.setConfigHelper(formConfigHelper);
            // Shown modeless, so both forms stay open together; the new form's serController is
            // never assigned.
            form.Show();
        }

        /// <summary>
        /// Returns the exception-date DataSet, or null when the service returns none or any step
        /// throws; errors are shown here, so callers only check for null.
        /// </summary>
        private DataSet getMessageExceptionObject()
        {
            try
            {

                // The singleton is shared with the save methods, so its URL, user and options are
                // reset from the helper before each fetch.
                SHL7MessageConfirmationMessageManager.Instance.WebServiceUrl = getConfigHelper().getExceptionsWebServiceUrl();
                SHL7MessageConfirmationMessageManager.Instance.LogEnabled = getConfigHelper().getExceptionsActiveTrace();
                SHL7MessageConfirmationMessageManager.Instance.Username = getConfigHelper().getUsername();
                SHL7MessageConfirmationMessageManager.Instance.MessageRoot = getConfigHelper().getConfirmationRoot();
                SHL7MessageConfirmationMessageManager.Instance.CertificateEnabled = getConfigHelper().getExceptionsEnableCertificate();
                SHL7MessageConfirmationMessageManager.Instance.HistoryEnabled = getConfigHelper().getExceptionsEnableHistory();
                DataSet ds = SHL7MessageConfirmationMessageManager.Instance.getDateExclusionMessageConfirmation();
                if (ds != null)
                    return ds;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur: " + ex.ToString());
            }
            return null;
        }

        #region Public		

        public void setConfigHelper(ConfigHelper configHelper)
        {
            this.configHelper = configHelper;
        }
        private ConfigHelper getConfigHelper()
        {
            return configHelper;
        }

        private ISetting getFileConfigObject()
        {
            return getConfigHelper().getFileConfigObject();
        }

        private void setDataGrid()
        {
            // The exception entry binds to web-service data; any other entry binds to the named
            // table of the settings object.
            if (getConfigHelper().isConfigForMessageConfirmationException() && isConfigExceptionMessagesConfSelected())
            {
                DataSet messages = getMessageExceptionObject();
                // Only a result with exactly one table is bound; otherwise the grid keeps its
                // previous source.
                if (messages != null && messages.Tables.Count == 1)
                {
                    dataGrid1.DataSource = messages.Tables[0];
                    // The style is built once per form, so selecting the entry again adds no
                    // duplicate style.
                    if (dataGrid1.TableStyles.Count == 0)
                    {
                        // Changes the culture of the whole UI thread, so every later format and
                        // parse on this thread uses fr-CA.
                        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-CA");

                        PropertyDescriptor descDateDebut = this.BindingContext[messages].GetItemProperties()["DateDebut"];
                        // The "G" format shows each value as a general date with long time in the
                        // current culture.
                        DataGridColumnStyle colDateDebut = new DataGridTextBoxColumn(descDateDebut, "G");
                        colDateDebut.MappingName = "DateDebut";
                        colDateDebut.HeaderText = "Date/heure de début";
                        colDateDebut.Width = 150;

                        PropertyDescriptor descDateFin = this.BindingContext[messages].GetItemProperties()["DateFin"];
                        DataGridColumnStyle colDateFin = new DataGridTextBoxColumn(descDateFin, "G");
                        colDateFin.MappingName = "DateFin";
                        colDateFin.HeaderText = "Date/heure de fin";
                        colDateFin.Width = 150;

                        DataGridTableStyle dtsTable = new DataGridTableStyle();
                        // The style applies only to a bound table whose TableName is "Table"; any
                        // other name gets the grid's default columns.
                        dtsTable.MappingName = "Table";
                        dtsTable.GridColumnStyles.Add(colDateDebut);
                        dtsTable.GridColumnStyles.Add(colDateFin);
                        dataGrid1.TableStyles.Add(dtsTable);
                    }
                }
            }
            else
            {
                dataGrid1.DataSource = getFileConfigObject().Setting;
                // With no selection the index is -1 and this lookup throws.
                dataGrid1.DataMember = selTables.Items[selTables.SelectedIndex].ToString();
            }
        }
        #endregion

        private void frmConfig_Load(object sender, System.EventArgs e)
        {
            try
            {
                // Entries keep the order of the settings tables, and the extra entry is appended
                // after them.
                for (int i = 0; i < getFileConfigObject().Setting.Tables.Count; i++)
                {
                    selTables.Items.Add(getFileConfigObject().Setting.Tables[i].TableName);
                }

                if (getConfigHelper().isConfigForMessageConfirmationException())
                    selTables.Items.Add(m_strConfigExceptionMessagesConf);

                // Setting the index raises SelectedIndexChanged, which binds the grid before the
                // explicit call below; with an empty list this assignment throws and the catch
                // reports it.
                selTables.SelectedIndex = 0;

                setDataGrid();

                if (ReflectionHelper.HasInterface(getFileConfigObject().GetType(), "ZALNEZA.TELNORIA.Pipeline.IPipeProcessor"))
                {
                    cmdShowClass.Visible = true;
                }

                this.Text = "Configuration : " + getConfigHelper().StrLogicalName + " [" + getConfigHelper().StrConfigObjectName + "]";
            }
            catch (Exception ex)
            {
                // Errors are shown and the form still opens, possibly with an empty list or grid.
                MessageBox.Show("erreur:" + ex.ToString());
            }
        }

    }
}
