#pragma warning disable 1591

namespace SHL7Library.TelnoriaWebService {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="TelnoriaSoap", Namespace="http://tempuri.org/")]
    public partial class Telnoria : System.Web.Services.Protocols.SoapHttpClientProtocol {

        /// <remarks/>
        public Telnoria() {
            this.Url = global::SHL7Library.Properties.Settings.Default.SHL7Library_TelnoriaWebService_Telnoria;
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/CompteValide", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool CompteValide(string userName, string password, string ipClient) {
            object[] results = this.Invoke("CompteValide", new object[] {
                        userName, password, ipClient});
            return ((bool)(results[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/CreationDemande", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string CreationDemande(string userName, string password, string ipClient, string demandeService) {
            object[] results = this.Invoke("CreationDemande", new object[] {
                        userName, password, ipClient, demandeService});
            return ((string)(results[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/ModificationDemande", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string ModificationDemande(string userName, string password, string ipClient, string demandeService) {
            object[] results = this.Invoke("ModificationDemande", new object[] {
                        userName, password, ipClient, demandeService});
            return ((string)(results[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/AnnulationDemande", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string AnnulationDemande(string userName, string password, string ipClient, string demandeService) {
            object[] results = this.Invoke("AnnulationDemande", new object[] {
                        userName, password, ipClient, demandeService});
            return ((string)(results[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/FusionDossier", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string FusionDossier(string userName, string password, string ipClient, string demandeService) {
            object[] results = this.Invoke("FusionDossier", new object[] {
                        userName, password, ipClient, demandeService});
            return ((string)(results[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/FermetureDemande", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string FermetureDemande(string userName, string password, string ipClient, string demandeService) {
            object[] results = this.Invoke("FermetureDemande", new object[] {
                        userName, password, ipClient, demandeService});
            return ((string)(results[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/RenumerotationDossier", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string RenumerotationDossier(string userName, string password, string ipClient, string demandeService) {
            object[] results = this.Invoke("RenumerotationDossier", new object[] {
                        userName, password, ipClient, demandeService});
            return ((string)(results[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/ModificationPatient", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string ModificationPatient(string userName, string password, string ipClient, string demandeService) {
            object[] results = this.Invoke("ModificationPatient", new object[] {
                        userName, password, ipClient, demandeService});
            return ((string)(results[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/RequeteExistante", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool RequeteExistante(string userName, string password, string ipClient, string codeEtablissement, string codeInstallation, string reqInterne) {
            object[] results = this.Invoke("RequeteExistante", new object[] {
                        userName, password, ipClient, codeEtablissement, codeInstallation, reqInterne});
            return ((bool)(results[0]));
        }
    }
}

#pragma warning restore 1591
