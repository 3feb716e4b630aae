/*
 * Checks whether a vCenter SDK endpoint answers and accepts a set of credentials. It first fetches
 * the service content, then logs in through the session manager that content names. The result is
 * a success flag, with the first exception returned through an out parameter.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Vim25Api;

namespace ObriRo.Worker.Accessors
{
    public class VCenterAccessor
    {
        private string m_hostAddress;
        private string m_username;
        private string m_password;
        private int m_timeoutInSeconds;

        public VCenterAccessor(string hostAddress, string username, string password, int timeoutInSeconds)
        {
            m_hostAddress = hostAddress;
            m_username = username;
            m_password = password;
            m_timeoutInSeconds = timeoutInSeconds;
        }

        public bool TestVCenterConnectivity(out Exception exception)
        {
            // The SDK path is appended to the host, so the host may carry a port but not a scheme.
            string sdkUrl = "https://" + m_hostAddress + "/sdk";
            using HttpClient client = GetHttpClient();
            // The configured timeout applies to every request made through this client, including
            // both calls below.
            client.Timeout = TimeSpan.FromSeconds(m_timeoutInSeconds);
            var service = new VimService(sdkUrl, client);
            var serviceInstance = new ManagedObjectReference();
            serviceInstance.type = "ServiceInstance";
            serviceInstance.Value = "ServiceInstance";

            ServiceContent serviceContent;
            try
            {
                // The login step needs the session manager reference from this response, so a
                // failure here stops before any login is tried.
                serviceContent = service.RetrieveServiceContent(serviceInstance);
            }
            catch(Exception e)
            {
                exception = e;
                return false;
            }

            try
            {
                service.Login(serviceContent.sessionManager, m_username, m_password, null);
            }
            catch(Exception e)
            {
                exception = e;
                return false;
            }

            // On success the out exception is null, so callers can test it alongside the returned
            // flag.
            exception = null;
            return true;
        }

        protected static HttpClient GetHttpClient()
        {
            return new HttpClient(new HttpClientHandler());
        }

    }
}
