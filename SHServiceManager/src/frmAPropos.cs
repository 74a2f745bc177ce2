/*
 * Fixed About dialog: both labels take the product name and version from Application at run time,
 * and Ok or Enter closes it with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SHServiceManager
{
	/// <summary>
	/// À propos de...: nom et version du produit.
	/// </summary>
	public class frmAPropos : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblProduit;
		private System.Windows.Forms.Label lblVersion;
		private System.Windows.Forms.Button cmdOk;

		public frmAPropos()
		{
			InitializeComponent();
		}

		#region Code généré par le Concepteur Windows Form
		private void InitializeComponent()
		{
			this.lblProduit = new System.Windows.Forms.Label();
			this.lblVersion = new System.Windows.Forms.Label();
			this.cmdOk = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblProduit
			// 
			this.lblProduit.Location = new System.Drawing.Point(8, 16);
			this.lblProduit.Name = "lblProduit";
			this.lblProduit.Size = new System.Drawing.Size(280, 23);
			this.lblProduit.Text = Application.ProductName;
			// 
			// lblVersion
			// 
			this.lblVersion.Location = new System.Drawing.Point(8, 40);
			this.lblVersion.Name = "lblVersion";
			this.lblVersion.Size = new System.Drawing.Size(280, 23);
			this.lblVersion.Text = "Version " + Application.ProductVersion;
			// 
			// cmdOk
			// 
			this.cmdOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.cmdOk.Location = new System.Drawing.Point(213, 72);
			this.cmdOk.Name = "cmdOk";
			this.cmdOk.Text = "Ok";
			// 
			// frmAPropos
			// 
			this.AcceptButton = this.cmdOk;
			this.ClientSize = new System.Drawing.Size(296, 104);
			this.Controls.Add(this.cmdOk);
			this.Controls.Add(this.lblVersion);
			this.Controls.Add(this.lblProduit);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "frmAPropos";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "À propos de...";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
