namespace SHServiceManager
{
	/// <summary>
	/// Configuration sécurité BD TELNORIA: nom d'usager et mot de passe de la base de données
	/// DBSIMASS.
	/// </summary>
	public class frmAccessDBSIMASS : frmRegistreConfig
	{
		public frmAccessDBSIMASS()
			: base("Configuration sécurité BD TELNORIA", @"SOFTWARE\LANRITIA\TELNORIA\DBSIMASS", "DBSIMASS_UserName", "Nom d'usager DBSIMASS",
			       "DBSIMASS_Password", "Mot de passe", "ENCRYPTION_KEY_PLACEHOLDER")
		{
		}
	}
}
