/*
 * A SOAP client for the ConsultaSiscomex service, with two operations. Each method puts its
 * arguments into an object array and hands it to SoapHttpClientProtocol.Invoke, which sends a
 * document/literal wrapped request in the tempuri.org namespace and returns the response's values.
 * The first of those values is the operation's string result. Instances share no state beyond the
 * URL that the constructor sets.
 */
namespace UDWsEllas.wsEllas {
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ConsultaSiscomexSoap", Namespace="http://tempuri.org/")]
    public partial class ConsultaSiscomex : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public ConsultaSiscomex() {
            // Each new instance takes the endpoint from the application settings; the tests point
            // the calls elsewhere by editing this URL in UDWsEllas.exe.config.
            this.Url = global::UDWsEllas.Properties.Settings.Default.UDWsEllas_wsEllas_ConsultaSiscomex;
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/BaixarDocumentoString", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string BaixarDocumentoString(string chaveAssinatura, string arquivo) {
            // Array order must follow the parameter order of the method, because Invoke matches
            // the values to those parameters by position.
            object[] results = this.Invoke("BaixarDocumentoString", new object[] {
                        chaveAssinatura,
                        arquivo});
            // A service answer such as "101" or "102" comes back here as ordinary text, not as a
            // fault, so callers must inspect the string.
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/EnviarArquivo", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string EnviarArquivo(string chaveAssinatura, string arquivo, string senha, string log, string cpf) {
            // In the service's code, arquivo carries the PFX in base64 and senha opens it.
            object[] results = this.Invoke("EnviarArquivo", new object[] {
                        chaveAssinatura,
                        arquivo,
                        senha,
                        log,
                        cpf});
            return ((string)(results[0]));
        }
    }
}
