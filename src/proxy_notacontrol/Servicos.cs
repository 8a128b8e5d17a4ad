using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace proxy_notacontrol
{
    /// <summary>
    /// SOAP 1.1 client of the city's servicos.asmx. Each operation sends the request XML as text
    /// and answers the text of its Result element.
    /// </summary>
    [WebServiceBinding(Name = "ServicosSoap", Namespace = Servicos.NAMESPACE)]
    public class Servicos : SoapHttpClientProtocol
    {
        /// <summary>
        /// The binding, every SOAPAction and the request and response element namespaces all come
        /// from this one value, so changing it changes all six calls at once and must still match
        /// the server's namespace.
        /// </summary>
        private const string NAMESPACE = "http://www.issnetonline.com.br/webservice/nfd";

        [SoapDocumentMethod(NAMESPACE + "/RecepcionarLoteRps", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string RecepcionarLoteRps(string xml)
        {
            // Invoke finds the method's SOAP attributes by the name passed, so this string must
            // equal the method name. Element [0] of the returned array is the deserialized return
            // value, that is, the text of the Result element.
            return (string)Invoke("RecepcionarLoteRps", new object[] { xml })[0];
        }

        [SoapDocumentMethod(NAMESPACE + "/ConsultarSituacaoLoteRPS", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string ConsultarSituacaoLoteRPS(string xml)
        {
            return (string)Invoke("ConsultarSituacaoLoteRPS", new object[] { xml })[0];
        }

        [SoapDocumentMethod(NAMESPACE + "/ConsultarLoteRps", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string ConsultarLoteRps(string xml)
        {
            return (string)Invoke("ConsultarLoteRps", new object[] { xml })[0];
        }

        [SoapDocumentMethod(NAMESPACE + "/ConsultarNFSePorRPS", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string ConsultarNFSePorRPS(string xml)
        {
            return (string)Invoke("ConsultarNFSePorRPS", new object[] { xml })[0];
        }

        [SoapDocumentMethod(NAMESPACE + "/ConsultarNfse", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string ConsultarNfse(string xml)
        {
            return (string)Invoke("ConsultarNfse", new object[] { xml })[0];
        }

        [SoapDocumentMethod(NAMESPACE + "/CancelarNfse", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string CancelarNfse(string xml)
        {
            return (string)Invoke("CancelarNfse", new object[] { xml })[0];
        }
    }
}
