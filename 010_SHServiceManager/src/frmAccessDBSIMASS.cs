using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using ZALNEZA.TELNORIA.Util;

namespace SHServiceManager
{
	/// <summary>
	/// Accès à la base de données DBSIMASS: nom d'usager et mot de passe, conservés dans le registre comme l'installation les enregistre.
	/// </summary>
	public class frmAccessDBSIMASS : System.Windows.Forms.Form
	{
		private const string CE_REGISTRYKEY = @"SOFTWARE\LANRITIA\TELNORIA\DBSIMASS";
		private const string CE_PASSPHRASE = "ENCRYPTION_KEY_PLACEHOLDER";

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtValue;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.Button cmdConfirm;
		/// <summary>
		/// Variable nécessaire du concepteur.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public frmAccessDBSIMASS()
		{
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
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.txtValue = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.cmdConfirm = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(300, 23);
			this.label1.Text = "Nom d'usager DBSIMASS";
			// 
			// txtValue
			// 
			this.txtValue.Location = new System.Drawing.Point(8, 40);
			this.txtValue.Name = "txtValue";
			this.txtValue.Size = new System.Drawing.Size(440, 20);
			this.txtValue.TabIndex = 1;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 72);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(300, 16);
			this.label2.Text = "Mot de passe";
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(8, 96);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.PasswordChar = '*';
			this.txtPassword.Size = new System.Drawing.Size(200, 20);
			this.txtPassword.TabIndex = 2;
			// 
			// cmdConfirm
			// 
			this.cmdConfirm.Location = new System.Drawing.Point(376, 152);
			this.cmdConfirm.Name = "cmdConfirm";
			this.cmdConfirm.TabIndex = 3;
			this.cmdConfirm.Text = "Confirmer";
			this.cmdConfirm.Click += new System.EventHandler(this.cmdConfirm_Click);
			// 
			// frmAccessDBSIMASS
			// 
			this.AcceptButton = this.cmdConfirm;
			this.ClientSize = new System.Drawing.Size(456, 181);
			this.Controls.Add(this.cmdConfirm);
			this.Controls.Add(this.txtPassword);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.txtValue);
			this.Controls.Add(this.label1);
			this.Name = "frmAccessDBSIMASS";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Configuration sécurité BD TELNORIA";
			this.Load += new System.EventHandler(this.frmAccessDBSIMASS_Load);
			this.ResumeLayout(false);
		}
		#endregion

		private void frmAccessDBSIMASS_Load(object sender, System.EventArgs e)
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(CE_REGISTRYKEY);
			if (key == null)
				return;
			txtValue.Text = (string)key.GetValue("DBSIMASS_UserName", "");
			string strPassword = (string)key.GetValue("DBSIMASS_Password", "");
			// Le mot de passe est conservé chiffré, comme l'installation l'enregistre.
			if (strPassword != "")
				txtPassword.Text = CrypthographyHelper.DecryptString(strPassword, CE_PASSPHRASE);
		}

		private void cmdConfirm_Click(object sender, System.EventArgs e)
		{
			RegistryKey key = Registry.LocalMachine.CreateSubKey(CE_REGISTRYKEY);
			key.SetValue("DBSIMASS_UserName", txtValue.Text);
			key.SetValue("DBSIMASS_Password", CrypthographyHelper.EncryptString(txtPassword.Text, CE_PASSPHRASE));
			Close();
		}
	}
}
