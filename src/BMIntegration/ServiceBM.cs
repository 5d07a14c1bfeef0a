/*
 * Downloads a BM web service response as a UTF-8 string. The request URL is the given base URL, a
 * slash, and the configured KommuneCVRnr.
 */
using System.Net;
using System.Text;
using RalmeRix.Logic.BM;

namespace RalmeRix.BMIntegration
{
    public class ServiceBM
    {
        private readonly BMConfigurationRepository _bmConfig;

        public ServiceBM(BMConfigurationRepository bmConfig)
        {
            _bmConfig = bmConfig;
        }

        public string Read(string serviceUrl)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
                return client.DownloadString(serviceUrl + "/" + _bmConfig.KommuneCVRnr);
        }
    }
}
