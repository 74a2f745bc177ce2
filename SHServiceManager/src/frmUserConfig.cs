/*
 * Collects a database connection string and a listening port and writes them into XML settings
 * files whose names are appended directly to m_strPath, so that path must be empty or end with a
 * separator. Loading the form and the ... button both prompt until a non-empty string is entered,
 * then write it into every Chaine_Connection node of two files. Confirmer requires a connection
 * and a port from 1 to 32767, writes the port to listener.cfg and closes the form.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data.OleDb;
using System.Xml;

namespace SHServiceManager
{
	/// <summary>
	/// Description résumée de Form1.
	/// </summary>
	public class frmUserConfig : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtConnection;
		private System.Windows.Forms.Button cmdChangeCon;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox txtPort;
		private System.Windows.Forms.Button cmdConfirm;
		/// <summary>
		/// Variable nécessaire du concepteur.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Directory prefix for every settings file; the caller sets it before the form loads.
		/// </summary>
		public string m_strPath = "";

		public frmUserConfig()
		{
			//
			// Requis pour la prise en charge du concepteur Windows Forms
			//
			InitializeComponent();
		}

		/// <summary>
		/// Nettoyage des ressources utilisées.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Code généré par le Concepteur Windows Form
		/// <summary>
		/// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
		/// le contenu de cette méthode avec l'éditeur de code.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(SHServiceManager.frmMain));
			this.label1 = new System.Windows.Forms.Label();
			this.txtConnection = new System.Windows.Forms.TextBox();
			this.cmdChangeCon = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.txtPort = new System.Windows.Forms.TextBox();
			this.cmdConfirm = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(176, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Connection à la base de données";
			// 
			// txtConnection
			// 
			this.txtConnection.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.txtConnection.BackColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.txtConnection.Enabled = false;
			this.txtConnection.Location = new System.Drawing.Point(8, 40);
			this.txtConnection.Name = "txtConnection";
			this.txtConnection.Size = new System.Drawing.Size(408, 20);
			this.txtConnection.TabIndex = 1;
			this.txtConnection.Text = "";
			// 
			// cmdChangeCon
			// 
			this.cmdChangeCon.Location = new System.Drawing.Point(424, 40);
			this.cmdChangeCon.Name = "cmdChangeCon";
			this.cmdChangeCon.Size = new System.Drawing.Size(24, 16);
			this.cmdChangeCon.TabIndex = 2;
			this.cmdChangeCon.Text = "...";
			this.cmdChangeCon.Click += new System.EventHandler(this.cmdChangeCon_Click);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 72);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(100, 16);
			this.label2.TabIndex = 3;
			this.label2.Text = "Port de connection";
			// 
			// txtPort
			// 
			this.txtPort.Location = new System.Drawing.Point(8, 96);
			this.txtPort.Name = "txtPort";
			this.txtPort.TabIndex = 4;
			this.txtPort.Text = "";
			// 
			// cmdConfirm
			// 
			this.cmdConfirm.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cmdConfirm.Location = new System.Drawing.Point(376, 152);
			this.cmdConfirm.Name = "cmdConfirm";
			this.cmdConfirm.TabIndex = 5;
			this.cmdConfirm.Text = "Confirmer";
			this.cmdConfirm.Click += new System.EventHandler(this.cmdConfirm_Click);
			// 
			// frmUserConfig
			// 
			this.AcceptButton = this.cmdConfirm;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.ActiveBorder;
			this.ClientSize = new System.Drawing.Size(456, 181);
			this.Controls.Add(this.cmdConfirm);
			this.Controls.Add(this.txtPort);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.cmdChangeCon);
			this.Controls.Add(this.txtConnection);
			this.Controls.Add(this.label1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "frmMain";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "TELNORIA Relais Configuration";
			this.Load += new System.EventHandler(this.frmMain_Load);
			this.ResumeLayout(false);

		}
		#endregion

		private void frmMain_Load(object sender, System.EventArgs e)
		{
			string strCon ="";
			string strPath = m_strPath;

			// The prompt has no cancel, and closing it returns the text as typed, so an empty box
			// simply reopens it.
			while ( strCon == "" )
			{
				strCon = GetConnection();
			}

			txtConnection.Text = strCon;

			UpdateDatabaseConfig(strCon);
		}

		private string GetConnection()
		{
			// A plain prompt stands for the system's data-link dialog, which Mono does not have.
			Form frmPrompt = new Form();
			TextBox txtPrompt = new TextBox();
			Button cmdPrompt = new Button();
			txtPrompt.SetBounds(8, 16, 408, 20);
			// Prefilled with the current connection, so closing the prompt unchanged keeps that
			// value, and the files are rewritten with it.
			txtPrompt.Text = txtConnection.Text;
			cmdPrompt.SetBounds(341, 48, 75, 23);
			cmdPrompt.Text = "Ok";
			cmdPrompt.DialogResult = DialogResult.OK;
			frmPrompt.Text = "Connection à la base de données";
			frmPrompt.ClientSize = new Size(424, 80);
			frmPrompt.FormBorderStyle = FormBorderStyle.FixedDialog;
			frmPrompt.StartPosition = FormStartPosition.CenterParent;
			frmPrompt.Controls.AddRange(new Control[] { txtPrompt, cmdPrompt });
			frmPrompt.AcceptButton = cmdPrompt;
			frmPrompt.ShowDialog(this);
			return txtPrompt.Text;
		}

		private void UpdateDatabaseConfig(string strConnection)
		{
			XmlDocument xmlDoc = new XmlDocument();
			try 
			{
				// Both files are rewritten in turn with the same document; a failure on the first
				// stops before the second is touched.
				xmlDoc.Load(m_strPath + "pipedatabase.cfg");

				foreach (XmlNode child in xmlDoc.SelectNodes("NewDataSet/Base_De_Donnee/Chaine_Connection"))
				{
					child.InnerText = strConnection;
				}

				xmlDoc.Save(m_strPath + "pipedatabase.cfg");

				xmlDoc.Load(m_strPath + "pipeTableValidation.cfg");

				foreach (XmlNode child in xmlDoc.SelectNodes("NewDataSet/Configuration_Principale/Chaine_Connection"))
				{
					child.InnerText = strConnection;
				}

				xmlDoc.Save(m_strPath + "pipeTableValidation.cfg");
			}
			catch (Exception exp)
			{
				System.Diagnostics.EventLog.WriteEntry("Dev-ID, Application Setup", exp.Message);
				MessageBox.Show("Erreur: " + exp.Message);
			}
		}

		private void cmdChangeCon_Click(object sender, System.EventArgs e)
		{
			string strCon ="";
		
			while ( strCon == "" )
			{
				strCon = GetConnection();
			}

			txtConnection.Text = strCon;
			UpdateDatabaseConfig(strCon);
		}

		private void cmdConfirm_Click(object sender, System.EventArgs e)
		{
			if ( txtConnection.Text == "" )
			{
				MessageBox.Show("La connection doit être configurée");
			}
			else
			{
				int port = 0;
				try 
				{
					// Unparsable text leaves port at 0: "abc" stays 0 and "70000" exceeds the
					// range, so both are rejected, while "8080" passes.
					port = int.Parse(txtPort.Text);
				}
				catch{}

				if ( port <= 0 || port >= 32768 )
				{
					MessageBox.Show("Port invalide");
				}
				else
				{
					XmlDocument xmlDoc = new XmlDocument();
					try 
					{
						xmlDoc.Load(m_strPath + "listener.cfg");
						// The typed text is written, not the parsed number; a missing Port node
						// makes this line throw into the catch below.
						xmlDoc.SelectSingleNode("/NewDataSet/Configuration_Principale/Port").InnerText = txtPort.Text;
						xmlDoc.Save(m_strPath + "listener.cfg");
					}
					catch (Exception exp)
					{
						// The form stays open, so the port can be saved again.
						System.Diagnostics.EventLog.WriteEntry("Dev-ID, Application Setup", exp.Message);
						MessageBox.Show("Erreur: " + exp.Message);
						return;
					}

					Close();
				}
			}
		}
	}
}
