namespace SHServiceManager
{
	/// <summary>
	/// Configuration Certificat Client: fichier du certificat client du téléchargement des
	/// confirmations, et son mot de passe.
	/// </summary>
	public class frmCertificat : frmRegistreConfig
	{
		public frmCertificat()
			: base("Configuration Certificat Client", @"SOFTWARE\LANRITIA\TELNORIA\CERTIFICAT", "CERTIFICAT_Store", "Fichier du certificat client",
			       "CERTIFICAT_Password", "Mot de passe du certificat", "<certificate-passphrase>")
		{
		}
	}
}
