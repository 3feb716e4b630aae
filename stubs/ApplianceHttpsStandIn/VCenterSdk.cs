// Stand-in for vCenter's vSphere API (SOAP 1.1 at https://<host>/sdk): RetrieveServiceContent on the
// ServiceInstance and Login on its session manager, for the user and password the stand-in was started with.
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace ApplianceHttpsStandIn
{
    internal static class VCenterSdk
    {
        private static readonly XNamespace s_soapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace s_vimNamespace = "urn:vim25";
        private static readonly XNamespace s_xsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";
        private const string c_sessionManager = "SessionManager";

        public static async Task<IResult> HandleAsync(HttpRequest request, StandInConfiguration configuration)
        {
            XElement call;
            try
            {
                XDocument envelope = await XDocument.LoadAsync(request.Body, LoadOptions.None, CancellationToken.None);
                call = envelope.Root?.Element(s_soapNamespace + "Body")?.Elements().FirstOrDefault();
            }
            catch (XmlException e)
            {
                return Fault(e.Message, "InvalidRequest");
            }

            XElement target = call?.Element(s_vimNamespace + "_this");
            string method = call != null && call.Name.Namespace == s_vimNamespace ? call.Name.LocalName : null;
            switch (method)
            {
                case "RetrieveServiceContent" when IsReference(target, "ServiceInstance", "ServiceInstance"):
                    // The returned service content holds only the session manager reference, while
                    // vCenter's ServiceContent also carries rootFolder, propertyCollector, about
                    // and many other references.
                    return Response(method, new XElement(s_vimNamespace + "sessionManager", new XAttribute("type", c_sessionManager), c_sessionManager));

                case "Login" when IsReference(target, c_sessionManager, c_sessionManager):
                    string userName = (string)call.Element(s_vimNamespace + "userName");
                    string password = (string)call.Element(s_vimNamespace + "password");
                    if (configuration.VCenterUserName == null || userName != configuration.VCenterUserName || password != configuration.VCenterPassword)
                    {
                        return Fault("Cannot complete login due to an incorrect user name or password.", "InvalidLogin");
                    }
                    // No session cookie is set on success, while vCenter answers Login with a
                    // vmware_soap_session cookie that later calls must send; here no later call
                    // checks for a session.
                    string now = DateTime.UtcNow.ToString("o");
                    return Response(method,
                        new XElement(s_vimNamespace + "key", Guid.NewGuid().ToString()),
                        new XElement(s_vimNamespace + "userName", userName),
                        new XElement(s_vimNamespace + "fullName", userName),
                        new XElement(s_vimNamespace + "loginTime", now),
                        new XElement(s_vimNamespace + "lastActiveTime", now));

                case "RetrieveServiceContent":
                case "Login":
                    return Fault("The object has already been deleted or has not been completely created", "ManagedObjectNotFound");

                default:
                    return Fault($"Unable to resolve WSDL method name {method}", "InvalidRequest");
            }
        }

        private static bool IsReference(XElement reference, string type, string value)
        {
            return reference != null && (string)reference.Attribute("type") == type && reference.Value == value;
        }

        private static IResult Response(string method, params XElement[] returnValue)
        {
            return Envelope(StatusCodes.Status200OK,
                new XElement(s_vimNamespace + (method + "Response"), new XElement(s_vimNamespace + "returnval", returnValue)));
        }

        /// <summary>
        /// A SOAP 1.1 fault the way vCenter sends it: HTTP 500, faultstring, and the vSphere fault type
        /// in detail as &lt;TypeFault xsi:type="Type"&gt;.
        /// </summary>
        private static IResult Fault(string message, string faultType)
        {
            return Envelope(StatusCodes.Status500InternalServerError,
                new XElement(s_soapNamespace + "Fault",
                    new XElement("faultcode", "ServerFaultCode"),
                    new XElement("faultstring", message),
                    new XElement("detail",
                        new XElement(s_vimNamespace + (faultType + "Fault"), new XAttribute(s_xsiNamespace + "type", faultType)))));
        }

        private static IResult Envelope(int statusCode, XElement content)
        {
            var envelope = new XElement(s_soapNamespace + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", s_soapNamespace),
                new XAttribute(XNamespace.Xmlns + "xsi", s_xsiNamespace),
                new XElement(s_soapNamespace + "Body", content));
            return Results.Content(envelope.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8", Encoding.UTF8, statusCode);
        }
    }
}
