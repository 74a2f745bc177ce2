/*
 * Builds a fixed-size dialog of six labelled text boxes stacked top to bottom above an Ok button,
 * and exposes each box's text through a read-only property. The constructor seeds the two URL
 * boxes with fixed localhost addresses and the certificate box with certificat.pfx under the given
 * folder. AddField moves a shared top offset down after each row, and the final offset sizes the
 * window. The caller reads the properties after the dialog closes; nothing here validates or
 * stores them.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ZALNEZA.TELNORIA.Relais.Requirements
{
    /// <summary>
    /// Asked during the installation: the web service URLs, the DBSIMASS account and the client
    /// certificate. The URLs start at the defaults of PipeWebService.cfg, so that Ok without
    /// edits keeps them; the certificate is looked for in the installation folder.
    /// </summary>
    public class WebServiceConfig : Form
    {
        private readonly TextBox txtWebServiceUrl = new TextBox();
        private readonly TextBox txtWebServiceUrlMessageConfirmation = new TextBox();
        private readonly TextBox txtDBSIMASS_UserName = new TextBox();
        private readonly TextBox txtDBSIMASS_Password = new TextBox();
        private readonly TextBox txtCERTIFICAT_Store = new TextBox();
        private readonly TextBox txtCERTIFICAT_Password = new TextBox();
        private readonly Button cmdOk = new Button();

        public WebServiceConfig(string installDir)
        {
            txtWebServiceUrl.Text = "http://localhost/SHL7WebService/HL7Message.asmx";
            txtWebServiceUrlMessageConfirmation.Text = "http://localhost/SHL7WebService/HL7MessageConfirmation.asmx";
            // Path.Combine adds a separator only when installDir lacks one, so C:\App and C:\App\
            // both give C:\App\certificat.pfx.
            txtCERTIFICAT_Store.Text = Path.Combine(installDir, "certificat.pfx");
            txtDBSIMASS_Password.PasswordChar = '*';
            txtCERTIFICAT_Password.PasswordChar = '*';

            // Each AddField call takes 46 pixels: a 16-high label at top and a 20-high box at
            // top+18. Six rows move top from 8 to 284.
            int top = 8;
            AddField("URL du service web des messages HL7 du relais (HL7Message.asmx)", txtWebServiceUrl, ref top);
            AddField("URL du service web des messages de confirmation", txtWebServiceUrlMessageConfirmation, ref top);
            AddField("Nom d'usager DBSIMASS", txtDBSIMASS_UserName, ref top);
            AddField("Mot de passe DBSIMASS", txtDBSIMASS_Password, ref top);
            AddField("Fichier du certificat client", txtCERTIFICAT_Store, ref top);
            AddField("Mot de passe du certificat", txtCERTIFICAT_Password, ref top);

            cmdOk.Text = "Ok";
            cmdOk.DialogResult = DialogResult.OK;
            // With top at 284, the button sits at y 284 and the client area is 456 by 315, leaving
            // 8 pixels under the 23-high button. Clicking it or pressing Enter closes a modal
            // dialog with DialogResult.OK.
            cmdOk.SetBounds(373, top, 75, 23);
            Controls.Add(cmdOk);
            AcceptButton = cmdOk;
            ClientSize = new System.Drawing.Size(456, top + 31);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "TELNORIA Relais - Configuration des services web";
        }

        private void AddField(string label, TextBox text, ref int top)
        {
            Label caption = new Label();
            caption.Text = label;
            caption.SetBounds(8, top, 440, 16);
            text.SetBounds(8, top + 18, 440, 20);
            Controls.Add(caption);
            Controls.Add(text);
            top += 46;
        }

        public string WebServiceUrl
        {
            get { return txtWebServiceUrl.Text; }
        }

        public string WebServiceUrlMessageConfirmation
        {
            get { return txtWebServiceUrlMessageConfirmation.Text; }
        }

        public string DBSIMASS_UserName
        {
            get { return txtDBSIMASS_UserName.Text; }
        }

        public string DBSIMASS_Password
        {
            get { return txtDBSIMASS_Password.Text; }
        }

        public string CERTIFICAT_Store
        {
            get { return txtCERTIFICAT_Store.Text; }
        }

        public string CERTIFICAT_Password
        {
            get { return txtCERTIFICAT_Password.Text; }
        }
    }
}
