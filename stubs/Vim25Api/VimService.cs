// Stand-in for the vSphere SDK client (Vim25Api, not to be had here): only the members ObriRo calls,
// sent as SOAP 1.1 requests to the vSphere /sdk endpoint.
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;

namespace Vim25Api
{
    public class ManagedObjectReference
    {
        public string type { get; set; }
        public string Value { get; set; }
    }

    public class ServiceContent
    {
        public ManagedObjectReference sessionManager { get; set; }
    }

    public class VimService
    {
        private static readonly XNamespace s_soapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace s_vimNamespace = "urn:vim25";
        private readonly string m_url;
        private readonly HttpClient m_httpClient;

        public VimService(string url, HttpClient httpClient)
        {
            m_url = url;
            m_httpClient = httpClient;
        }

        public ServiceContent RetrieveServiceContent(ManagedObjectReference _this)
        {
            XElement returnValue = Invoke("RetrieveServiceContent", _this);
            // Only sessionManager is read from the reply, so every other member is left unset. In
            // the vSphere SDK, ServiceContent carries the other service references as well.
            XElement sessionManager = returnValue?.Element(s_vimNamespace + "sessionManager");
            return new ServiceContent
            {
                sessionManager = sessionManager == null ? null : new ManagedObjectReference
                {
                    type = (string)sessionManager.Attribute("type"),
                    Value = sessionManager.Value
                }
            };
        }

        /// <summary>
        /// Returns nothing here, whereas the SDK's Login returns the UserSession of the new
        /// session.
        /// </summary>
        public void Login(ManagedObjectReference _this, string userName, string password, string locale)
        {
            Invoke("Login", _this,
                new XElement(s_vimNamespace + "userName", userName),
                new XElement(s_vimNamespace + "password", password),
                locale == null ? null : new XElement(s_vimNamespace + "locale", locale));
        }

        private XElement Invoke(string method, ManagedObjectReference _this, params XElement[] arguments)
        {
            var envelope = new XElement(s_soapNamespace + "Envelope",
                new XElement(s_soapNamespace + "Body",
                    new XElement(s_vimNamespace + method,
                        new XElement(s_vimNamespace + "_this", new XAttribute("type", _this.type), _this.Value),
                        arguments)));

            var request = new HttpRequestMessage(HttpMethod.Post, m_url)
            {
                Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
            };
            request.Headers.Add("SOAPAction", "urn:vim25");

            using HttpResponseMessage response = m_httpClient.Send(request);
            string responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            XElement body = XDocument.Parse(responseText).Root?.Element(s_soapNamespace + "Body");
            XElement fault = body?.Element(s_soapNamespace + "Fault");
            if (fault != null)
            {
                string faultType = fault.Element("detail")?.Elements().FirstOrDefault()?.Name.LocalName;
                throw new InvalidOperationException($"{(string)fault.Element("faultstring")} ({faultType ?? (string)fault.Element("faultcode")})");
            }
            if (body == null || !response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{method} failed, status code {response.StatusCode}");
            }
            return body.Element(s_vimNamespace + method + "Response")?.Element(s_vimNamespace + "returnval");
        }
    }
}
