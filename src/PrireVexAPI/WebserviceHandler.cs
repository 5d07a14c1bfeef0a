/*
 * Builds the WCF binding and credential setup for the web API, where callers log in with a user
 * name and password checked against program_setup.
 */
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using RalmeRix.DataAccess;

namespace RalmeRix.PrireVexAPI
{
    public static class WebserviceHandler
    {
        public static BasicHttpBinding CreateBinding(bool useCertificate)
        {
            // Without a certificate the API uses plain HTTP with Basic authentication, as the
            // tests do; with one it uses HTTPS and asks the client for a certificate.
            var binding = new BasicHttpBinding(useCertificate ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.TransportCredentialOnly);
            binding.Security.Transport.ClientCredentialType = useCertificate ? HttpClientCredentialType.Certificate : HttpClientCredentialType.Basic;
            return binding;
        }

        public static ServiceCredentials CreateServiceCredentials(IDatabaseAccessFactory databaseAccessFactory, bool useCertificate, X509Certificate2 certificate)
        {
            var credentials = new ServiceCredentials();
            credentials.UserNameAuthentication.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
            // The user name check is installed in both modes; the service certificate is set only
            // for HTTPS.
            credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new WebApiCredentialsValidator(databaseAccessFactory);
            if (useCertificate)
                credentials.ServiceCertificate.Certificate = certificate;
            return credentials;
        }

        private class WebApiCredentialsValidator : UserNamePasswordValidator
        {
            private readonly IDatabaseAccessFactory _databaseAccessFactory;

            public WebApiCredentialsValidator(IDatabaseAccessFactory databaseAccessFactory)
            {
                _databaseAccessFactory = databaseAccessFactory;
            }

            /// <summary>
            /// Reads the credentials from the database on every call, so a changed password applies
            /// at once, and the comparison is exact and case-sensitive. A missing row rejects
            /// everyone. The thrown SecurityTokenException reaches an HTTP client as a 401, which
            /// the tests check.
            /// </summary>
            public override void Validate(string userName, string password)
            {
                using (var databaseAccess = _databaseAccessFactory.CreateDatabaseAccess())
                {
                    var credentials = databaseAccess.GetWebApiCredentialsFromProgramSetup();
                    if (credentials == null || userName != credentials.UserName || password != credentials.Password)
                        throw new SecurityTokenException("Ugyldigt brugernavn eller adgangskode");
                }
            }
        }
    }
}
