/*
 * A Windows Forms console, living mostly in the notification area, that starts and stops one
 * Windows service through a ServiceController, shows its state, and opens configuration editors.
 * On Load it builds a configuration dictionary from appSettings paths, reads the listener
 * configuration to pick synchronous or asynchronous mode, and builds the menus. After each start,
 * stop or activation, InitializeMenu and UpdateStatus bring buttons, icons and menus back in line
 * with the service status. The configuration editors share one lazily created ConfigHelper that is
 * repointed at a different file before each use. A second helper, built once, feeds settings to
 * the confirmation-message manager singleton. Admin mode, taken from the first command-line
 * argument, decides whether the full configuration menu or the user menu is shown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Drawing;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Diagnostics;
using SHL7MessageConfirmationMessageManagement;


namespace SHServiceManager
{
	/// <summary>
	/// Implements the download listener interface so that it can register itself with the message
	/// manager singleton while in asynchronous mode.
	/// </summary>
	public class frmMain : System.Windows.Forms.Form, MessageConfirmationDownloadListenerIF
	{
        #region Private Field
        /// <summary>
        /// Its context menu offers open, start, stop and close while the window is hidden, and
        /// UpdateStatus swaps its icon between the started and stopped icons.
        /// </summary>
        protected System.Windows.Forms.NotifyIcon notifyIconSGAS;
		private System.Windows.Forms.MenuItem mnuOpenConsole;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem mnuStart;
		private System.Windows.Forms.MenuItem mnuStop;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem mnuAbout;
		private System.Windows.Forms.MenuItem menuItem1;
		/// <summary>
		/// Stays null until frmMain_Load or the web service helper builds it. mnuAvanceObjets_Click
		/// replaces it whole, and the rows of its first table become the advanced configuration
		/// submenu.
		/// </summary>
		private ZALNEZA.TELNORIA.Setting.ConfigDictionary m_objConfigDict = null;
		private System.Windows.Forms.StatusBar staBar;
		private System.Diagnostics.EventLog eventLog1;
		private System.Windows.Forms.ContextMenu taskBarMenu;
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem menuItem9;
		private System.Windows.Forms.MenuItem menuItem16;
		private System.Windows.Forms.MenuItem mnuFermerGestionnaire;
		private System.Windows.Forms.MenuItem mnuFile;
		private System.Windows.Forms.MenuItem mnuFileStart;
		private System.Windows.Forms.MenuItem mnuFileStop;
		private System.Windows.Forms.MenuItem mnuFileClose;
		private System.Windows.Forms.MenuItem mnuConfig;
		private System.Windows.Forms.MenuItem mnuConfigServeur;
		private System.Windows.Forms.MenuItem mnuConfigAvance;
		private System.Windows.Forms.MenuItem mnuAide;
		private System.Windows.Forms.MenuItem mnuAideSupport;
		private System.Windows.Forms.MenuItem mnuAideAPropos;
		private System.Windows.Forms.MenuItem mnuAvanceObjets;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label lbl1;
		private System.Windows.Forms.PictureBox picMainRunning;
		/// <summary>
		/// A missing appSettings key yields null, and ToString then throws while the form is being
		/// constructed, before any window appears.
		/// </summary>
		private string m_strConfigDictionaryConfig = System.Configuration.ConfigurationSettings.AppSettings["configDictionaryConfig"].ToString();
		/// <summary>
		/// Together with the class name below, this is used only when the dictionary file itself is
		/// edited through mnuAvanceObjets_Click.
		/// </summary>
		private string m_strConfigDictionaryAssembly = System.Configuration.ConfigurationSettings.AppSettings["configDictionaryAssembly"].ToString();
		private string m_strConfigDictionaryClass = System.Configuration.ConfigurationSettings.AppSettings["configDictionaryClass"].ToString();
		private System.Windows.Forms.Button cmdStart;
		private System.Windows.Forms.Button cmdStop;
		private System.Windows.Forms.PictureBox picMainStop;
		/// <summary>
		/// The listener path, assembly and class are read by GetListenerConfig, GetPort and the
		/// server configuration form.
		/// </summary>
		private string m_strConfigListenerConfig = System.Configuration.ConfigurationSettings.AppSettings["configListenerConfig"].ToString();
		private string m_strConfigListenerAssembly = System.Configuration.ConfigurationSettings.AppSettings["configListenerAssembly"].ToString();
		private string m_strConfigListenerClass = System.Configuration.ConfigurationSettings.AppSettings["configListenerClass"].ToString();
		private System.Windows.Forms.StatusBarPanel staPanel1;

		/// <summary>
		/// Icons are loaded from an "icons" folder beside the executable. A missing file throws
		/// during construction.
		/// </summary>
		private System.Drawing.Icon m_iconStatusStarted = new Icon(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName) + "/icons/16_vert.ico");
		/// <summary>
		/// Set on the tray icon by UpdateStatus whenever the service reports Stopped.
		/// </summary>
		private System.Drawing.Icon m_iconStatusStopped = new Icon(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName) + "/icons/16_rouge.ico");
		/// <summary>
		/// The four hidden picture boxes only hold images. UpdateStatus copies them onto the start
		/// and stop buttons, and each "E" image goes on whichever button is disabled.
		/// </summary>
		private System.Windows.Forms.PictureBox picStop;
		private System.Windows.Forms.PictureBox picStopE;
		private System.Windows.Forms.PictureBox picStartE;
		private System.Windows.Forms.PictureBox picStart;
		/// <summary>
		/// The single controller for the service. It is also handed to every frmConfig instance, so
		/// those forms act on the same service.
		/// </summary>
		private ServiceController serController;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtLastStart;
		private System.Windows.Forms.TextBox txtIP;
		private System.Windows.Forms.TextBox txtPort;
        private System.Windows.Forms.MenuItem mnuUserConfig;
        private System.Windows.Forms.MenuItem mnuUserConfigApp;
        private System.Windows.Forms.MenuItem menuItem3;
        private System.Windows.Forms.MenuItem mnuConfigAccessDBSIMASS;
		private System.Windows.Forms.MenuItem mnuConfigCertificat;
		/// <summary>
		/// Visible only in asynchronous mode. frmMain_Load sets it and mnuConfigServeur_Click
		/// toggles it.
		/// </summary>
		private System.Windows.Forms.Button btn_downloadMessageConfirmation;
		private System.ComponentModel.IContainer components;
		#endregion

		#region Variable for authentication
		/// <summary>
		/// Static because Main sets it before any form instance exists.
		/// </summary>
		private static bool m_blnAdminMode = false;
		#endregion

		/// <summary>
		/// The last mode read from the listener configuration. Button visibility and listener
		/// registration both follow it, so the three must change together.
		/// </summary>
		private bool m_modeSynchronous = false;
		/// <summary>
		/// Shared by every configuration form and by GetListenerConfig. It is created on the first
		/// getConfigHelper call.
		/// </summary>
		private ConfigHelper configHelper = null;
		/// <summary>
		/// Built once by getSHL7MessageConfirmationMessageManagerConfigHelper and kept pointed at
		/// the "Webservice" dictionary entry.
		/// </summary>
		private ConfigHelper hl7MessageConfirmConfigHelper = null;
		#region Constructor

		/// <summary>
		/// Field initializers run before this body, so missing appSettings keys or icon files fail
		/// before any control is created. Configuration is read later, in frmMain_Load.
		/// </summary>
		public frmMain()
		{
			InitializeComponent();
		}


		#endregion
		#region Window Windows Methods

		/// <summary>
		/// The notify icon and main menu are created inside components, so disposing it also
		/// removes the tray icon.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#endregion

		#region MenuSetup

		/// <summary>
		/// Designer setup. One start handler is wired to the tray menu, the File menu and cmdStart,
		/// and one stop handler to all three stop entries. The form opens minimised.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
			this.serController = new System.ServiceProcess.ServiceController();
			this.notifyIconSGAS = new System.Windows.Forms.NotifyIcon(this.components);
			this.taskBarMenu = new System.Windows.Forms.ContextMenu();
			this.mnuOpenConsole = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.mnuStart = new System.Windows.Forms.MenuItem();
			this.mnuStop = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.mnuAbout = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.mnuFermerGestionnaire = new System.Windows.Forms.MenuItem();
			this.staBar = new System.Windows.Forms.StatusBar();
			this.staPanel1 = new System.Windows.Forms.StatusBarPanel();
			this.eventLog1 = new System.Diagnostics.EventLog();
			this.mainMenu = new System.Windows.Forms.MainMenu(this.components);
			this.mnuFile = new System.Windows.Forms.MenuItem();
			this.mnuFileStart = new System.Windows.Forms.MenuItem();
			this.mnuFileStop = new System.Windows.Forms.MenuItem();
			this.menuItem9 = new System.Windows.Forms.MenuItem();
			this.mnuFileClose = new System.Windows.Forms.MenuItem();
			this.mnuUserConfig = new System.Windows.Forms.MenuItem();
			this.mnuUserConfigApp = new System.Windows.Forms.MenuItem();
			this.mnuConfig = new System.Windows.Forms.MenuItem();
			this.mnuConfigServeur = new System.Windows.Forms.MenuItem();
			this.mnuAvanceObjets = new System.Windows.Forms.MenuItem();
			this.mnuConfigAvance = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.mnuConfigAccessDBSIMASS = new System.Windows.Forms.MenuItem();
			this.mnuConfigCertificat = new System.Windows.Forms.MenuItem();
			this.mnuAide = new System.Windows.Forms.MenuItem();
			this.mnuAideSupport = new System.Windows.Forms.MenuItem();
			this.menuItem16 = new System.Windows.Forms.MenuItem();
			this.mnuAideAPropos = new System.Windows.Forms.MenuItem();
			this.lbl1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.txtIP = new System.Windows.Forms.TextBox();
			this.txtPort = new System.Windows.Forms.TextBox();
			this.picMainRunning = new System.Windows.Forms.PictureBox();
			this.cmdStart = new System.Windows.Forms.Button();
			this.cmdStop = new System.Windows.Forms.Button();
			this.picMainStop = new System.Windows.Forms.PictureBox();
			this.picStop = new System.Windows.Forms.PictureBox();
			this.picStopE = new System.Windows.Forms.PictureBox();
			this.picStart = new System.Windows.Forms.PictureBox();
			this.picStartE = new System.Windows.Forms.PictureBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.label1 = new System.Windows.Forms.Label();
			this.txtLastStart = new System.Windows.Forms.TextBox();
			this.btn_downloadMessageConfirmation = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.staPanel1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.picMainRunning)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.picMainStop)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.picStop)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.picStopE)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.picStart)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.picStartE)).BeginInit();
			this.SuspendLayout();
			// 
			// serController
			// 
			this.serController.ServiceName = "Service TELNORIA Relais";
			// 
			// notifyIconSGAS
			// 
			this.notifyIconSGAS.ContextMenu = this.taskBarMenu;
			this.notifyIconSGAS.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIconSGAS.Icon")));
			this.notifyIconSGAS.Text = "Service TELNORIA Relais";
			this.notifyIconSGAS.Visible = true;
			this.notifyIconSGAS.DoubleClick += new System.EventHandler(this.notifyIconSGAS_DoubleClick);
			// 
			// taskBarMenu
			// 
			this.taskBarMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						this.mnuOpenConsole,
																						this.menuItem2,
																						this.mnuStart,
																						this.mnuStop,
																						this.menuItem4,
																						this.mnuAbout,
																						this.menuItem1,
																						this.mnuFermerGestionnaire});
			// 
			// mnuOpenConsole
			// 
			this.mnuOpenConsole.Index = 0;
			this.mnuOpenConsole.Text = "Gestion du service TELNORIA Relais";
			this.mnuOpenConsole.Click += new System.EventHandler(this.mnuOpenConsole_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 1;
			this.menuItem2.Text = "-";
			// 
			// mnuStart
			// 
			this.mnuStart.Index = 2;
			this.mnuStart.Text = "TELNORIA Relais - Démarrer";
			this.mnuStart.Click += new System.EventHandler(this.cmdStart_Click);
			// 
			// mnuStop
			// 
			this.mnuStop.Index = 3;
			this.mnuStop.Text = "TELNORIA Relais - Arrêter";
			this.mnuStop.Click += new System.EventHandler(this.mnuFileStop_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 4;
			this.menuItem4.Text = "-";
			// 
			// mnuAbout
			// 
			this.mnuAbout.Index = 5;
			this.mnuAbout.Text = "À propos de...";
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 6;
			this.menuItem1.Text = "-";
			// 
			// mnuFermerGestionnaire
			// 
			this.mnuFermerGestionnaire.Index = 7;
			this.mnuFermerGestionnaire.Text = "Fermer le gestionnaire";
			this.mnuFermerGestionnaire.Click += new System.EventHandler(this.mnuFermerGestionnaire_Click);
			// 
			// staBar
			// 
			this.staBar.Location = new System.Drawing.Point(0, 148);
			this.staBar.Name = "staBar";
			this.staBar.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
																					  this.staPanel1});
			this.staBar.ShowPanels = true;
			this.staBar.Size = new System.Drawing.Size(324, 22);
			this.staBar.TabIndex = 0;
			// 
			// staPanel1
			// 
			this.staPanel1.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
			this.staPanel1.Name = "staPanel1";
			this.staPanel1.Width = 308;
			// 
			// eventLog1
			// 
			this.eventLog1.Log = "Application";
			this.eventLog1.Source = "Listener-TELNORIA Relais";
			this.eventLog1.SynchronizingObject = this;
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.mnuFile,
																					 this.mnuUserConfig,
																					 this.mnuConfig,
																					 this.mnuAide});
			// 
			// mnuFile
			// 
			this.mnuFile.Index = 0;
			this.mnuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					this.mnuFileStart,
																					this.mnuFileStop,
																					this.menuItem9,
																					this.mnuFileClose});
			this.mnuFile.Text = "Fichier";
			// 
			// mnuFileStart
			// 
			this.mnuFileStart.Index = 0;
			this.mnuFileStart.Text = "Démarrer le service";
			this.mnuFileStart.Click += new System.EventHandler(this.cmdStart_Click);
			// 
			// mnuFileStop
			// 
			this.mnuFileStop.Index = 1;
			this.mnuFileStop.Text = "Arrêter le service";
			this.mnuFileStop.Click += new System.EventHandler(this.mnuFileStop_Click);
			// 
			// menuItem9
			// 
			this.menuItem9.Index = 2;
			this.menuItem9.Text = "-";
			// 
			// mnuFileClose
			// 
			this.mnuFileClose.Index = 3;
			this.mnuFileClose.Shortcut = System.Windows.Forms.Shortcut.F4;
			this.mnuFileClose.Text = "Fermer la console";
			this.mnuFileClose.Click += new System.EventHandler(this.mnuFileClose_Click);
			// 
			// mnuUserConfig
			// 
			this.mnuUserConfig.Index = 1;
			this.mnuUserConfig.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						  this.mnuUserConfigApp});
			this.mnuUserConfig.Text = "Configuration";
			// 
			// mnuUserConfigApp
			// 
			this.mnuUserConfigApp.Index = 0;
			this.mnuUserConfigApp.Text = "Configuration d\'application";
			this.mnuUserConfigApp.Click += new System.EventHandler(this.mnuUserConfigApp_Click);
			// 
			// mnuConfig
			// 
			this.mnuConfig.Index = 2;
			this.mnuConfig.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.mnuConfigServeur,
																					   this.mnuAvanceObjets,
																					   this.mnuConfigAvance,
																					   this.menuItem3,
																					   this.mnuConfigAccessDBSIMASS,
																					   this.mnuConfigCertificat});
			this.mnuConfig.Text = "Configurations";
			// 
			// mnuConfigServeur
			// 
			this.mnuConfigServeur.Index = 0;
			this.mnuConfigServeur.Text = "Configuration du serveur";
			this.mnuConfigServeur.Click += new System.EventHandler(this.mnuConfigServeur_Click);
			// 
			// mnuAvanceObjets
			// 
			this.mnuAvanceObjets.Index = 1;
			this.mnuAvanceObjets.Text = "Configuration des objets";
			this.mnuAvanceObjets.Click += new System.EventHandler(this.mnuAvanceObjets_Click);
			// 
			// mnuConfigAvance
			// 
			this.mnuConfigAvance.Index = 2;
			this.mnuConfigAvance.Text = "Configurations avancées";
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 3;
			this.menuItem3.Text = "-";
			// 
			// mnuConfigAccessDBSIMASS
			// 
			this.mnuConfigAccessDBSIMASS.Index = 4;
			this.mnuConfigAccessDBSIMASS.Text = "Configuration sécurité BD TELNORIA";
			this.mnuConfigAccessDBSIMASS.Click += new System.EventHandler(this.mnuConfigAccessDBSIMASS_Click);
			// 
			// mnuConfigCertificat
			// 
			this.mnuConfigCertificat.Index = 5;
			this.mnuConfigCertificat.Text = "Configuration Certificat Client";
			this.mnuConfigCertificat.Click += new System.EventHandler(this.mnuConfigCertificat_Click);
			// 
			// mnuAide
			// 
			this.mnuAide.Index = 3;
			this.mnuAide.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					this.mnuAideSupport,
																					this.menuItem16,
																					this.mnuAideAPropos});
			this.mnuAide.Text = "Aide";
			// 
			// mnuAideSupport
			// 
			this.mnuAideSupport.Index = 0;
			this.mnuAideSupport.Text = "Support";
			// 
			// menuItem16
			// 
			this.menuItem16.Index = 1;
			this.menuItem16.Text = "-";
			// 
			// mnuAideAPropos
			// 
			this.mnuAideAPropos.Index = 2;
			this.mnuAideAPropos.Text = "À propos de...";
			this.mnuAideAPropos.Click += new System.EventHandler(this.mnuAideAPropos_Click);
			// 
			// lbl1
			// 
			this.lbl1.Location = new System.Drawing.Point(8, 11);
			this.lbl1.Name = "lbl1";
			this.lbl1.Size = new System.Drawing.Size(56, 16);
			this.lbl1.TabIndex = 1;
			this.lbl1.Text = "Serveur";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 35);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(56, 16);
			this.label2.TabIndex = 2;
			this.label2.Text = "Port";
			// 
			// txtIP
			// 
			this.txtIP.BackColor = System.Drawing.SystemColors.InactiveBorder;
			this.txtIP.Enabled = false;
			this.txtIP.Location = new System.Drawing.Point(72, 3);
			this.txtIP.Name = "txtIP";
			this.txtIP.Size = new System.Drawing.Size(100, 20);
			this.txtIP.TabIndex = 3;
			this.txtIP.Text = "10.1.1.227";
			// 
			// txtPort
			// 
			this.txtPort.BackColor = System.Drawing.SystemColors.InactiveBorder;
			this.txtPort.Enabled = false;
			this.txtPort.Location = new System.Drawing.Point(72, 35);
			this.txtPort.Name = "txtPort";
			this.txtPort.Size = new System.Drawing.Size(100, 20);
			this.txtPort.TabIndex = 4;
			this.txtPort.Text = "10.1.1.227";
			//
			// picMainRunning
			// 
			this.picMainRunning.Image = ((System.Drawing.Image)(resources.GetObject("picMainRunning.Image")));
			this.picMainRunning.Location = new System.Drawing.Point(21, 71);
			this.picMainRunning.Name = "picMainRunning";
			this.picMainRunning.Size = new System.Drawing.Size(32, 32);
			this.picMainRunning.TabIndex = 5;
			this.picMainRunning.TabStop = false;
			// 
			// cmdStart
			// 
			this.cmdStart.Location = new System.Drawing.Point(72, 64);
			this.cmdStart.Name = "cmdStart";
			this.cmdStart.Size = new System.Drawing.Size(24, 24);
			this.cmdStart.TabIndex = 9;
			this.cmdStart.Click += new System.EventHandler(this.cmdStart_Click);
			// 
			// cmdStop
			// 
			this.cmdStop.Location = new System.Drawing.Point(72, 88);
			this.cmdStop.Name = "cmdStop";
			this.cmdStop.Size = new System.Drawing.Size(24, 24);
			this.cmdStop.TabIndex = 10;
			this.cmdStop.Click += new System.EventHandler(this.mnuFileStop_Click);
			// 
			// picMainStop
			// 
			this.picMainStop.Image = ((System.Drawing.Image)(resources.GetObject("picMainStop.Image")));
			this.picMainStop.Location = new System.Drawing.Point(21, 71);
			this.picMainStop.Name = "picMainStop";
			this.picMainStop.Size = new System.Drawing.Size(32, 32);
			this.picMainStop.TabIndex = 11;
			this.picMainStop.TabStop = false;
			// 
			// picStop
			// 
			this.picStop.Image = ((System.Drawing.Image)(resources.GetObject("picStop.Image")));
			this.picStop.Location = new System.Drawing.Point(328, 0);
			this.picStop.Name = "picStop";
			this.picStop.Size = new System.Drawing.Size(24, 16);
			this.picStop.TabIndex = 12;
			this.picStop.TabStop = false;
			this.picStop.Visible = false;
			// 
			// picStopE
			// 
			this.picStopE.Image = ((System.Drawing.Image)(resources.GetObject("picStopE.Image")));
			this.picStopE.Location = new System.Drawing.Point(328, 24);
			this.picStopE.Name = "picStopE";
			this.picStopE.Size = new System.Drawing.Size(16, 8);
			this.picStopE.TabIndex = 13;
			this.picStopE.TabStop = false;
			this.picStopE.Visible = false;
			// 
			// picStart
			// 
			this.picStart.Image = ((System.Drawing.Image)(resources.GetObject("picStart.Image")));
			this.picStart.Location = new System.Drawing.Point(328, 48);
			this.picStart.Name = "picStart";
			this.picStart.Size = new System.Drawing.Size(32, 16);
			this.picStart.TabIndex = 14;
			this.picStart.TabStop = false;
			this.picStart.Visible = false;
			// 
			// picStartE
			// 
			this.picStartE.Image = ((System.Drawing.Image)(resources.GetObject("picStartE.Image")));
			this.picStartE.Location = new System.Drawing.Point(328, 72);
			this.picStartE.Name = "picStartE";
			this.picStartE.Size = new System.Drawing.Size(16, 24);
			this.picStartE.TabIndex = 15;
			this.picStartE.TabStop = false;
			this.picStartE.Visible = false;
			// 
			// groupBox1
			// 
			this.groupBox1.Location = new System.Drawing.Point(8, 56);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(56, 56);
			this.groupBox1.TabIndex = 16;
			this.groupBox1.TabStop = false;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 128);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(121, 16);
			this.label1.TabIndex = 17;
			this.label1.Text = "Dernier démarrage";
			// 
			// txtLastStart
			// 
			this.txtLastStart.BackColor = System.Drawing.SystemColors.InactiveBorder;
			this.txtLastStart.Location = new System.Drawing.Point(134, 127);
			this.txtLastStart.Name = "txtLastStart";
			this.txtLastStart.Size = new System.Drawing.Size(136, 20);
			this.txtLastStart.TabIndex = 18;
			this.txtLastStart.Text = "inconnu";
			// 
			// btn_downloadMessageConfirmation
			// 
			this.btn_downloadMessageConfirmation.Location = new System.Drawing.Point(162, 64);
			this.btn_downloadMessageConfirmation.Name = "btn_downloadMessageConfirmation";
			this.btn_downloadMessageConfirmation.Size = new System.Drawing.Size(151, 51);
			this.btn_downloadMessageConfirmation.TabIndex = 19;
			this.btn_downloadMessageConfirmation.Text = "Télécharger les messages de confirmations";
			this.btn_downloadMessageConfirmation.UseVisualStyleBackColor = true;
			this.btn_downloadMessageConfirmation.Click += new System.EventHandler(this.btn_downloadMessageConfirmation_Click);
			// 
			// frmMain
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(324, 170);
			this.Controls.Add(this.btn_downloadMessageConfirmation);
			this.Controls.Add(this.txtLastStart);
			this.Controls.Add(this.txtPort);
			this.Controls.Add(this.txtIP);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.picStartE);
			this.Controls.Add(this.picStart);
			this.Controls.Add(this.picStopE);
			this.Controls.Add(this.picStop);
			this.Controls.Add(this.picMainStop);
			this.Controls.Add(this.cmdStop);
			this.Controls.Add(this.cmdStart);
			this.Controls.Add(this.picMainRunning);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.lbl1);
			this.Controls.Add(this.staBar);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Menu = this.mainMenu;
			this.Name = "frmMain";
			this.Text = "Serveur Relais TELNORIA";
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.Load += new System.EventHandler(this.frmMain_Load);
			this.Activated += new System.EventHandler(this.frmMain_Activated);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmMain_Closing);
			((System.ComponentModel.ISupportInitialize)(this.staPanel1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.picMainRunning)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.picMainStop)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.picStop)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.picStopE)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.picStart)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.picStartE)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		#region Event Handlers

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				// With no argument, args[0] throws IndexOutOfRangeException. The empty catch then
				// leaves the flag false.
				m_blnAdminMode = args[0] == "adminmode";
			}
			catch
			{}
			// Blocks until Application.Exit is called. frmMain_Closing cancels user closes, so the
			// message loop normally ends only through the two close menu items.
			Application.Run(new frmMain());
		}

		/// <summary>
		/// The dictionary must exist before GetListenerConfig and InitializeConfigMenu, because the
		/// first stores it in the helper and the second reads its first table.
		/// </summary>
		private void frmMain_Load(object sender, System.EventArgs e)
		{
			m_objConfigDict = new ZALNEZA.TELNORIA.Setting.ConfigDictionary(m_strConfigDictionaryConfig);
			// This local hides the field of the same name. The shared instance is still the one
			// configured, through getConfigHelper.
			ConfigHelper configHelper = GetListenerConfig();
			// The mode is captured once here. Only mnuConfigServeur_Click changes it later.
			m_modeSynchronous = configHelper.getModeSynchronous();
			InitializeMenu();
			InitializeConfigMenu();
			if (m_modeSynchronous)
			{
				this.btn_downloadMessageConfirmation.Visible = false;
			}
			else
			{
				this.btn_downloadMessageConfirmation.Visible = true;
				// The form listens for download completion only in asynchronous mode. In
				// synchronous mode the manual download button is hidden.
				SHL7MessageConfirmationMessageManager.Instance.addMessageConfirmationDownloadListener(this);
			}			
		}

		/// <summary>
		/// Repoints the shared helper at the listener configuration. Any configuration form still
		/// holding the helper then sees the listener settings instead.
		/// </summary>
		private ConfigHelper GetListenerConfig()
		{
			ConfigHelper configHelper = getConfigHelper();
			configHelper.StrLogicalName = "Serveur";
			configHelper.StrConfigObjectAssemblyFile = m_strConfigListenerAssembly;
			configHelper.StrConfigObjectName = m_strConfigListenerClass;
			configHelper.StrFileLocation = m_strConfigListenerConfig;
			configHelper.ObjConfig = m_objConfigDict;
			// Forces the helper to reread the listener configuration file, so getModeSynchronous
			// reflects the file on disk.
			configHelper.reInitializeConfigObjects();
			return configHelper;
		}

		/// <summary>
		/// Shared by every item that InitializeConfigMenu adds to the advanced configuration
		/// submenu.
		/// </summary>
		private void menuObjects_Click(object sender, System.EventArgs e)
		{
			MenuItem mnu = (MenuItem)sender;
			// The menu text is used as the dictionary lookup key, so it must match the NomLogique
			// value exactly.
			string strConfigDictionaryLogicalName = mnu.Text;
			OpenConfigForm(strConfigDictionaryLogicalName);
		}

		/// <summary>
		/// The submenu is cleared first, so a rebuild after the dictionary is reloaded does not
		/// keep stale or duplicate items.
		/// </summary>
		private void InitializeConfigMenu()
		{
			mnuConfigAvance.MenuItems.Clear();
			// One submenu item per row of the first table. The item text is the logical name that
			// menuObjects_Click later looks up.
			foreach (DataRow r in m_objConfigDict.Setting.Tables[0].Rows)
			{
				MenuItem mnu = new MenuItem();
				mnu.Click += new System.EventHandler(this.menuObjects_Click);
				mnu.Text = r["NomLogique"].ToString();
				mnuConfigAvance.MenuItems.Add(mnu);
			}
		}

		/// <summary>
		/// Reads serController.Status before UpdateStatus calls Refresh, then calls UpdateStatus,
		/// which sets the buttons, icons and texts.
		/// </summary>
		private void InitializeMenu()
		{
			// Every status other than Stopped, including StartPending and StopPending, counts as
			// running here. So start and configuration stay disabled until the service has fully
			// stopped.
			bool blnStopped = (serController.Status == ServiceControllerStatus.Stopped);
			mnuFileStart.Enabled = blnStopped;
			mnuFileStop.Enabled = !blnStopped;
			// Configuration menus are enabled only while the service is stopped, so configuration
			// files are not edited under a running service.
			mnuConfig.Enabled = blnStopped;
			UpdateStatus();
			// Exactly one of the two configuration menus is visible: the full one in admin mode,
			// the user menu otherwise.
			if (m_blnAdminMode) mnuConfig.Visible = true;
			else mnuConfig.Visible = false;
			mnuUserConfig.Visible = !mnuConfig.Visible;
		}

		/// <summary>
		/// Restoring the window triggers Activated, which refreshes the status and puts the form
		/// back in the taskbar.
		/// </summary>
		private void mnuOpenConsole_Click(object sender, System.EventArgs e)
		{
			this.WindowState = System.Windows.Forms.FormWindowState.Normal;
		}

		private void frmMain_Closing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			// The window can never be closed from its caption button. Closing is cancelled and the
			// form is only minimised and removed from the taskbar, so the tray icon stays. The
			// application ends through Application.Exit in the two close menu items, or when
			// Windows ends the session.
			if (e.CloseReason != CloseReason.UserClosing)
				return;
			e.Cancel = true;
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			// Any exception from changing ShowInTaskbar is swallowed. The cancellation and
			// minimise above have already been applied by then.
			try{this.ShowInTaskbar = false;}catch{}
		}

		/// <summary>
		/// Same as the tray menu's open item. The Activated handler does the refresh.
		/// </summary>
		private void notifyIconSGAS_DoubleClick(object sender, System.EventArgs e)
		{
			this.WindowState = System.Windows.Forms.FormWindowState.Normal;
		}

		/// <summary>
		/// Stop handler for the tray menu, the File menu and cmdStop.
		/// </summary>
		private void mnuFileStop_Click(object sender, System.EventArgs e)
		{
			try
			{
				serController.Stop();
				// WaitForStatus throws a System.ServiceProcess.TimeoutException if the service is
				// not stopped within one minute.
				serController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 1, 0));
			}
			catch(Exception ex) 
			{
				MessageBox.Show(ex.Message + System.Environment.NewLine + ex.StackTrace);
			}

			// Runs whether or not the stop succeeded, so the menus reflect the state the service
			// actually reached.
			InitializeMenu();
		}

		private void mnuFileClose_Click(object sender, System.EventArgs e)
		{
			// Application.Exit closes forms with CloseReason.ApplicationExitCall, so
			// frmMain_Closing returns early and lets the close go ahead.
			Application.Exit();
		}

		/// <summary>
		/// For example, if the form was asynchronous (false) and the file now says synchronous
		/// (true), the button is hidden, the form is removed as a listener, and the mode becomes
		/// true with no new registration.
		/// </summary>
		private void mnuConfigServeur_Click(object sender, System.EventArgs e)
		{
			OpenConfigForm(m_strConfigListenerAssembly, m_strConfigListenerConfig, m_strConfigListenerClass, "Serveur");
			// This reread sees the edits because the server form above is opened with ShowDialog
			// and has returned.
			ConfigHelper configHelper = GetListenerConfig();
			bool blnModeSynchronous = configHelper.getModeSynchronous();
			// The button is toggled rather than set, so it relies on its visibility still matching
			// the previous mode as set in frmMain_Load.
			if (m_modeSynchronous != blnModeSynchronous)
			{
				this.btn_downloadMessageConfirmation.Visible = !this.btn_downloadMessageConfirmation.Visible;
				// Unsubscribe using the old mode before overwriting it, then subscribe using the
				// new one. Swapping these steps would leave the form registered twice or not at
				// all.
				if (m_modeSynchronous)
				{
					SHL7MessageConfirmationMessageManager.Instance.removeMessageConfirmationDownloadListener(this);
				}
				m_modeSynchronous = blnModeSynchronous;
				if (!m_modeSynchronous)
				{
					SHL7MessageConfirmationMessageManager.Instance.addMessageConfirmationDownloadListener(this);
				}
			}
		}

		/// <summary>
		/// Looks up the assembly, class, path and logical name in the dictionary by the menu text,
		/// then opens a modeless editor.
		/// </summary>
		private void OpenConfigForm(string strConfigDictionaryLogicalName)
		{
			ZALNEZA.TELNORIA.Setting.ConfigDictionary.ConfigStruct structConfig;
			structConfig = m_objConfigDict.GetConfigStruct(strConfigDictionaryLogicalName);

			frmConfig frmConfiguration = new frmConfig();
			// Every getConfigHelper call returns the same shared instance that GetListenerConfig
			// also reconfigures. This form is shown modeless, so later calls change the helper it
			// still holds.
			getConfigHelper().StrConfigObjectAssemblyFile = structConfig.Assembly;
			getConfigHelper().StrConfigObjectName = structConfig.Class;
			getConfigHelper().StrFileLocation = structConfig.Path;
			getConfigHelper().StrLogicalName = structConfig.NomLogique;
			getConfigHelper().ObjConfig = m_objConfigDict;
			getConfigHelper().reInitializeConfigObjects();
			// The editor gets a reference to the shared helper, not a separate configured copy.
			frmConfiguration.setConfigHelper(getConfigHelper());
			frmConfiguration.serController = this.serController;
			frmConfiguration.Show();
		}

		/// <summary>
		/// Used for the server and dictionary editors, whose file locations come from appSettings
		/// rather than from the dictionary.
		/// </summary>
		private void OpenConfigForm(string strAssembly, string strConfigPath, string strClassName, string strLogicalName)
		{
			frmConfig frmConfiguration = new frmConfig();
			getConfigHelper().StrLogicalName = strLogicalName;
			getConfigHelper().StrConfigObjectAssemblyFile = strAssembly;
			getConfigHelper().StrConfigObjectName = strClassName;
			getConfigHelper().StrFileLocation = strConfigPath; 
			getConfigHelper().ObjConfig  = m_objConfigDict;
			getConfigHelper().reInitializeConfigObjects();
			frmConfiguration.serController = this.serController;
			frmConfiguration.setConfigHelper(getConfigHelper());
			// Modal, so callers can reload configuration right after this returns.
			frmConfiguration.ShowDialog();
		}

		/// <summary>
		/// The dictionary file is edited modally, then reread so the advanced submenu matches its
		/// new rows.
		/// </summary>
		private void mnuAvanceObjets_Click(object sender, System.EventArgs e)
		{
			OpenConfigForm(m_strConfigDictionaryAssembly, m_strConfigDictionaryConfig, m_strConfigDictionaryClass, "Dictionnaire des objets de l'application");
			//Refresh the dictionary
			m_objConfigDict = null;
			// The dictionary is rebuilt from disk after editing so the advanced menu lists added
			// or removed objects.
			m_objConfigDict = new ZALNEZA.TELNORIA.Setting.ConfigDictionary(m_strConfigDictionaryConfig);
			//Refresh the Menu
			InitializeConfigMenu();
		}

		/// <summary>
		/// Tray equivalent of mnuFileClose_Click. It ends the application rather than hiding the
		/// window.
		/// </summary>
		private void mnuFermerGestionnaire_Click(object sender, System.EventArgs e)
		{
			Application.Exit();
		}

		/// <summary>
		/// Start handler for the tray menu, the File menu and cmdStart. Any failure shows the
		/// exception text and trace in a message box.
		/// </summary>
		private void cmdStart_Click(object sender, System.EventArgs e)
		{
			try
			{
				serController.Start();
				// WaitForStatus blocks the UI thread for up to one minute. A timeout throws and
				// lands in the catch below, so the last start time is then not updated.
				serController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 1, 0));
				InitializeMenu();
				UpdateStatus();
				// Reached only after the service reports Running, so the time shown is when the
				// wait finished.
				txtLastStart.Text = getFormattedDateNow(DateTime.Now);
			}
			catch(Exception ex) 
			{
				MessageBox.Show(ex.Message + System.Environment.NewLine + ex.StackTrace);
			}
		}

	
		/// <summary>
		/// Joins the short date and long time with one space.
		/// </summary>
		private string getFormattedDateNow(DateTime date)
		{
			// Uses the current culture. For example, 2 March at 14:05:09 gives "02/03/2024
			// 14:05:09" under a French culture.
			return date.ToShortDateString()+ " " + date.ToLongTimeString();
		}
		#endregion

		/// <summary>
		/// Everything except Stopped takes the running branch. In the stopped branch the address
		/// and port boxes are cleared, and in the running branch they are filled.
		/// </summary>
		private void UpdateStatus()
		{
			// The controller keeps the status it last read; the service may have changed since.
			serController.Refresh();
			if (serController.Status == ServiceControllerStatus.Stopped)
			{
				cmdStart.Enabled = true;
				cmdStop.Enabled = false;
				picMainRunning.Visible = false;
				picMainStop.Visible = true;
				cmdStart.Image = picStart.Image;
				cmdStop.Image = picStopE.Image;
				staPanel1.Text="Service stoppé...";
				notifyIconSGAS.Icon = m_iconStatusStopped;
				txtIP.Text = "";
				txtPort.Text = "";
			}
			else
			{
				cmdStart.Enabled = false;
				cmdStop.Enabled = true;
				picMainRunning.Visible = true;
				picMainStop.Visible = false;
				cmdStart.Image = picStartE.Image;
				cmdStop.Image = picStop.Image;
				staPanel1.Text="En cours d'execution...";
				notifyIconSGAS.Icon = m_iconStatusStarted;
				// Shows the first entry of the local host's address list. On a machine with
				// several interfaces this may not be the address the listener binds to.
				txtIP.Text = System.Net.Dns.GetHostByName(System.Net.Dns.GetHostName()).AddressList[0].ToString();
				// Rereads the listener configuration file on every running refresh.
				txtPort.Text = GetPort();
			}
		}

		/// <summary>
		/// Creates a new configuration object by reflection from the listener assembly and class on
		/// each call. It is separate from the shared helper, so the helper's current target does
		/// not matter here.
		/// </summary>
		private string GetPort()
		{
			//Create an instance of the config
			object objConfig = ZALNEZA.TELNORIA.Util.ReflectionHelper.CreateInstance(m_strConfigListenerAssembly, m_strConfigListenerClass);
			ZALNEZA.TELNORIA.Setting.ISetting objSetting = (ZALNEZA.TELNORIA.Setting.ISetting)objConfig;
			objSetting.Setting.Depersist(m_strConfigListenerConfig);
			// The port is read fresh from the listener configuration file on every status update,
			// under section "Configuration_Principale", key "Port".
			return objSetting.Setting.GetConfigKey("Configuration_Principale", "Port");
		}

		/// <summary>
		/// Fires whenever the form gains focus, so the status shown is refreshed on each return to
		/// the window.
		/// </summary>
		private void frmMain_Activated(object sender, System.EventArgs e)
		{
			UpdateStatus();
			// Puts the form back in the taskbar, since closing it removed it from there.
			this.ShowInTaskbar = true;
		}

		/// <summary>
		/// Modeless user configuration form, opened only from the menu shown outside admin mode.
		/// </summary>
		private void mnuUserConfigApp_Click(object sender, System.EventArgs e)
		{
			frmUserConfig frmUserConfiguration = new frmUserConfig();
			// The folder is derived by removing the file name. For example,
			// "C:\cfg\dictionary.cfg" becomes "C:\cfg\". If the setting names another file, it is
			// passed unchanged.
			frmUserConfiguration.m_strPath = System.Configuration.ConfigurationSettings.AppSettings["configDictionaryConfig"].Replace("dictionary.cfg", "");
			frmUserConfiguration.Show();
		}

		private void mnuConfigAccessDBSIMASS_Click(object sender, System.EventArgs e)
		{
			// Opened modeless with no service controller, so it does not take part in the status
			// refresh.
			frmAccessDBSIMASS frmAccessDBSIMASSConfiguration = new frmAccessDBSIMASS();
			frmAccessDBSIMASSConfiguration.Show();
		}

		private void mnuConfigCertificat_Click(object sender, System.EventArgs e)
		{
			// Also modeless, so several instances can be open at once.
			frmCertificat frmCertificatConfiguration = new frmCertificat();
			frmCertificatConfiguration.Show();
		}

		#region private function SHL7MessageConfirmationMessageManager
		/// <summary>
		/// The dictionary is built here if Load has not built it yet, because the "Webservice"
		/// entry is read from it.
		/// </summary>
		private ConfigHelper getSHL7MessageConfirmationMessageManagerConfigHelper()
		{
			// Built once, on first use. The "Webservice" entry is captured then, so later
			// dictionary reloads do not change its assembly, class or path. Only
			// reInitializeConfigObjects rereads the file contents.
			if (hl7MessageConfirmConfigHelper == null)
			{
				hl7MessageConfirmConfigHelper = new ConfigHelper();
				if (m_objConfigDict == null) m_objConfigDict = new ZALNEZA.TELNORIA.Setting.ConfigDictionary(m_strConfigDictionaryConfig);
				ZALNEZA.TELNORIA.Setting.ConfigDictionary.ConfigStruct structConfig = m_objConfigDict.GetConfigStruct("Webservice");
				hl7MessageConfirmConfigHelper.StrConfigObjectAssemblyFile = structConfig.Assembly;
				hl7MessageConfirmConfigHelper.StrConfigObjectName = structConfig.Class;
				hl7MessageConfirmConfigHelper.StrFileLocation = structConfig.Path;
				hl7MessageConfirmConfigHelper.StrLogicalName = structConfig.NomLogique;
				hl7MessageConfirmConfigHelper.ObjConfig = m_objConfigDict;
			}
			return hl7MessageConfirmConfigHelper;
		}

		/// <summary>
		/// Lazy creation. Every caller after the first gets the same instance and repoints it as
		/// needed.
		/// </summary>
		private ConfigHelper getConfigHelper()
		{
			if (configHelper == null) configHelper = new ConfigHelper();
			return configHelper;
		}

		/// <summary>
		/// Returns the file configuration object of whatever file the shared helper was last
		/// pointed at.
		/// </summary>
		private ZALNEZA.TELNORIA.Setting.ISetting getFileMessageconfirmationConfigObject()
		{
			return getConfigHelper().getFileConfigObject();
		}

		private void stopSHL7MessageConfirmationMessageManager()
		{
			// Delegates to the singleton manager, which owns the download state.
			SHL7MessageConfirmationMessageManager.Instance.stopDownload();
		}

		/// <summary>
		/// All manager properties are set from freshly reread configuration before startDownload,
		/// so the manager starts with current values.
		/// </summary>
		private void startSHL7MessageConfirmationMessageManager()
		{	
			//reload the config
			getSHL7MessageConfirmationMessageManagerConfigHelper().reInitializeConfigObjects();

			// Each getter call returns the same cached helper, so this series of calls reads a
			// single reloaded configuration.
			SHL7MessageConfirmationMessageManager.Instance.EnableDownload = getSHL7MessageConfirmationMessageManagerConfigHelper().getExceptionsActiveDownload();
			// The refresh rate comes from the shared helper, which holds whatever configuration
			// was loaded into it last, not from the web service helper.
			SHL7MessageConfirmationMessageManager.Instance.setDownloadIntervalMinutes(getConfigHelper().getExceptionsRefreshRate());
			SHL7MessageConfirmationMessageManager.Instance.WebServiceUrl = getSHL7MessageConfirmationMessageManagerConfigHelper().getExceptionsWebServiceUrl();
			SHL7MessageConfirmationMessageManager.Instance.LogEnabled = getSHL7MessageConfirmationMessageManagerConfigHelper().getExceptionsActiveTrace();
			SHL7MessageConfirmationMessageManager.Instance.Username = getSHL7MessageConfirmationMessageManagerConfigHelper().getUsername();
			SHL7MessageConfirmationMessageManager.Instance.MessageRoot = getSHL7MessageConfirmationMessageManagerConfigHelper().getConfirmationRoot();
			SHL7MessageConfirmationMessageManager.Instance.CertificateEnabled = getSHL7MessageConfirmationMessageManagerConfigHelper().getExceptionsEnableCertificate();
			SHL7MessageConfirmationMessageManager.Instance.HistoryEnabled = getSHL7MessageConfirmationMessageManagerConfigHelper().getExceptionsEnableHistory();

			SHL7MessageConfirmationMessageManager.Instance.startDownload();
		}
		#endregion private function SHL7MessageConfirmationMessageManager


		/// <summary>
		/// A manual download in asynchronous mode. It copies the same connection settings as
		/// startSHL7MessageConfirmationMessageManager, but no enable flag or interval.
		/// </summary>
		private void btn_downloadMessageConfirmation_Click(object sender, EventArgs e)
		{
			// Reload the web service configuration on each click so edits made since the last
			// download take effect without restarting the console.
			getSHL7MessageConfirmationMessageManagerConfigHelper().reInitializeConfigObjects();

			SHL7MessageConfirmationMessageManager.Instance.WebServiceUrl = getSHL7MessageConfirmationMessageManagerConfigHelper().getExceptionsWebServiceUrl();
			SHL7MessageConfirmationMessageManager.Instance.LogEnabled = getSHL7MessageConfirmationMessageManagerConfigHelper().getExceptionsActiveTrace();
			SHL7MessageConfirmationMessageManager.Instance.Username = getSHL7MessageConfirmationMessageManagerConfigHelper().getUsername();
			SHL7MessageConfirmationMessageManager.Instance.MessageRoot = getSHL7MessageConfirmationMessageManagerConfigHelper().getConfirmationRoot();
			SHL7MessageConfirmationMessageManager.Instance.CertificateEnabled = getSHL7MessageConfirmationMessageManagerConfigHelper().getExceptionsEnableCertificate();
			SHL7MessageConfirmationMessageManager.Instance.HistoryEnabled = getSHL7MessageConfirmationMessageManagerConfigHelper().getExceptionsEnableHistory();

			MCRootNode objMCRootNodeMessageConfirmation = null;
			// An empty string is passed as the first argument. The result tree is returned through
			// the ref parameter but is not used here.
			bool booSuccess = SHL7MessageConfirmationMessageManager.Instance.downloadSHL7MessageConfirmation(string.Empty,ref objMCRootNodeMessageConfirmation);
			// Only the success flag shapes the message. On failure the user is pointed to the
			// event log.
			string strMessage = "Téléchargement des messages de confirmation terminé avec ";
			if (booSuccess) strMessage += "succès.";
			else strMessage += "échec. Consultez le log des évenements TELNORIARelais pour plus de détail.";
			MessageBox.Show(strMessage,"Relai TELNORIA");
		}

		#region MessageConfirmationDownloadListenerIF Members

		/// <summary>
		/// Completion is ignored. Registration as a listener has no visible effect beyond receiving
		/// this callback.
		/// </summary>
		public void downwloadComplete(bool success, int nombreMessages)
		{
		}

		#endregion

		/// <summary>
		/// Modal, so the console cannot be used until the dialog is closed.
		/// </summary>
		private void mnuAideAPropos_Click(object sender, System.EventArgs e)
		{
			frmAPropos frmAPropos = new frmAPropos();
			frmAPropos.ShowDialog();
		}
	}
}
