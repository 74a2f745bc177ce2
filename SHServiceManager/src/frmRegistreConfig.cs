/*
 * Edits one plain value and one encrypted password under an HKEY_LOCAL_MACHINE subkey, whose path,
 * value names, labels and passphrase come from the subclass constructor. Load reads both and
 * decrypts the password when one is stored. Confirm writes both back, encrypting the password with
 * the same passphrase, and closes the form, so both directions must use one passphrase.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using ZALNEZA.TELNORIA.Util;

namespace SHServiceManager
{
	/// <summary>
	/// Une valeur et son mot de passe, conservés dans le registre comme l'installation les
	/// enregistre: le mot de passe chiffré avec CrypthographyHelper.
	/// </summary>
	public class frmRegistreConfig : System.Windows.Forms.Form
	{
		private readonly string m_strRegistryKey, m_strValueName, m_strPasswordName, m_strPassphrase;

		protected System.Windows.Forms.Label label1;
		protected System.Windows.Forms.TextBox txtValue;
		protected System.Windows.Forms.Label label2;
		protected System.Windows.Forms.TextBox txtPassword;
		protected System.Windows.Forms.Button cmdConfirm;
		/// <summary>
		/// Variable nécessaire du concepteur.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public frmRegistreConfig(string strTitle, string strRegistryKey, string strValueName, string strValueLabel, string strPasswordName, string strPasswordLabel, string strPassphrase)
		{
			InitializeComponent();
			Text = strTitle;
			label1.Text = strValueLabel;
			label2.Text = strPasswordLabel;
			m_strRegistryKey = strRegistryKey;
			m_strValueName = strValueName;
			m_strPasswordName = strPasswordName;
			m_strPassphrase = strPassphrase;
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
			// frmRegistreConfig
			// 
			this.AcceptButton = this.cmdConfirm;
			this.ClientSize = new System.Drawing.Size(456, 181);
			this.Controls.Add(this.cmdConfirm);
			this.Controls.Add(this.txtPassword);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.txtValue);
			this.Controls.Add(this.label1);
			this.Name = "frmRegistreConfig";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Load += new System.EventHandler(this.frmRegistreConfig_Load);
			this.ResumeLayout(false);
		}
		#endregion

		private void frmRegistreConfig_Load(object sender, System.EventArgs e)
		{
			// OpenSubKey opens read-only and returns null while the key does not exist yet,
			// leaving both boxes empty.
			RegistryKey key = Registry.LocalMachine.OpenSubKey(m_strRegistryKey);
			if (key == null)
				return;
			// A missing value yields the empty default instead of null; the cast expects a string
			// value.
			txtValue.Text = (string)key.GetValue(m_strValueName, "");
			string strPassword = (string)key.GetValue(m_strPasswordName, "");
			// Le mot de passe est conservé chiffré, comme l'installation l'enregistre.
			if (strPassword != "")
				txtPassword.Text = CrypthographyHelper.DecryptString(strPassword, m_strPassphrase);
		}

		private void cmdConfirm_Click(object sender, System.EventArgs e)
		{
			// CreateSubKey creates the key when it is absent, so the first Confirm succeeds where
			// Load found nothing. An empty password is still encrypted and stored.
			RegistryKey key = Registry.LocalMachine.CreateSubKey(m_strRegistryKey);
			key.SetValue(m_strValueName, txtValue.Text);
			key.SetValue(m_strPasswordName, CrypthographyHelper.EncryptString(txtPassword.Text, m_strPassphrase));
			Close();
		}
	}
}
